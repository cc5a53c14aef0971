/*
 * Keeps the app settings in a JSON file under the data directory and merges in profiles shipped as
 * a bundled JSON list. LoadAsync reads the settings file or starts empty, then imports bundled
 * HTTPS profiles whose URL is not yet present. It writes the file back only when the import added
 * something, so later loads don't add the same entries again.
 */
using System.Text.Json;
using JalnoRia.Windows.Models;

namespace JalnoRia.Windows.Services;

public sealed class ProfileStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public async Task<AppSettings> LoadAsync()
    {
        Directory.CreateDirectory(AppPaths.DataDirectory);
        // A file containing the JSON literal null also yields fresh settings.
        var settings = File.Exists(AppPaths.ProfilesPath)
            ? await ReadAsync(AppPaths.ProfilesPath) ?? new AppSettings()
            : new AppSettings();

        if (await ImportBundledProfilesAsync(settings))
        {
            await SaveAsync(settings);
        }

        return settings;
    }

    public async Task SaveAsync(AppSettings settings)
    {
        Directory.CreateDirectory(AppPaths.DataDirectory);
        // File.Create truncates an existing file, so each save replaces the whole settings file.
        await using var stream = File.Create(AppPaths.ProfilesPath);
        await JsonSerializer.SerializeAsync(stream, settings, JsonOptions);
    }

    private static async Task<AppSettings?> ReadAsync(string path)
    {
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<AppSettings>(stream, JsonOptions);
    }

    private static async Task<bool> ImportBundledProfilesAsync(AppSettings settings)
    {
        if (!File.Exists(AppPaths.BundledProfilesPath))
        {
            return false;
        }

        List<ProfileEntry>? bundled;
        try
        {
            await using var stream = File.OpenRead(AppPaths.BundledProfilesPath);
            bundled = await JsonSerializer.DeserializeAsync<List<ProfileEntry>>(stream, JsonOptions);
        }
        catch (JsonException)
        {
            // A malformed bundled file means nothing is imported, rather than an exception.
            return false;
        }

        if (bundled is null || bundled.Count == 0)
        {
            return false;
        }

        // This is captured before the loop, because imports make the list non-empty.
        var shouldSelectFirst = settings.Profiles.Count == 0;
        var changed = false;
        foreach (var profile in bundled)
        {
            // URL matching ignores case and also sees profiles added earlier in this loop. As a
            // result, a URL repeated inside the bundled list is added once.
            if (string.IsNullOrWhiteSpace(profile.Url) ||
                !Uri.TryCreate(profile.Url, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps ||
                settings.Profiles.Any(existing => string.Equals(existing.Url, profile.Url, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // A missing ID gets a new GUID written as 32 hex digits without hyphens. A missing
            // name falls back to the URL's host.
            profile.Id = string.IsNullOrWhiteSpace(profile.Id) ? Guid.NewGuid().ToString("N") : profile.Id;
            profile.Name = string.IsNullOrWhiteSpace(profile.Name) ? uri.Host : profile.Name;
            profile.CachedConfigJson = null;
            profile.CachedConfigValidatedAt = null;
            settings.Profiles.Add(profile);
            changed = true;
        }

        if (changed && shouldSelectFirst && string.IsNullOrWhiteSpace(settings.LastSelectedProfileId))
        {
            // Index 0 is the first imported profile, since the list was empty before the loop.
            var first = settings.Profiles[0];
            settings.LastSelectedProfileId = first.Id;
            settings.LastSelectedUrl = first.Url;
        }

        return changed;
    }
}
