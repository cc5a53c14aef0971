/*
 * Checks ProfileStore loading and saving inside a throwaway data folder. When the bundled file is
 * present, LoadAsync keeps only its valid HTTPS entries, selects the first one and saves the
 * result. Saving and then loading gives the same settings back. A malformed bundled file gives
 * empty settings and leaves the disk untouched.
 */
using System.Text.Json;
using JalnoRia.Windows.Models;
using JalnoRia.Windows.Services;

namespace JalnoRia.Windows.Tests;

/// <summary>
/// Points AppPaths at a temporary folder through XDG_DATA_HOME, so the user's own data stays untouched.
/// </summary>
public sealed class ProfileStoreTests : IDisposable
{
    /// <summary>
    /// A new folder is made for each test instance, so tests never share saved profiles.
    /// </summary>
    private readonly string _dataHome = Directory.CreateTempSubdirectory().FullName;
    private readonly ProfileStore _store = new();

    /// <summary>
    /// AppPaths rebuilds its paths on every read, so setting the variable here takes effect even
    /// though the store is created first.
    /// </summary>
    public ProfileStoreTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    public void Dispose()
    {
        // The bundled file sits in the shared base directory, not the temp folder, so it must be
        // removed by hand; File.Delete does not throw when it is already gone.
        File.Delete(AppPaths.BundledProfilesPath);
        Directory.Delete(_dataHome, true);
    }

    [Fact]
    public async Task LoadAsyncImportsBundledHttpsProfilesAndSavesThem()
    {
        // Guards that the redirect worked before anything is written.
        Assert.StartsWith(_dataHome, AppPaths.ProfilesPath);
        await File.WriteAllTextAsync(AppPaths.BundledProfilesPath, """
            [
              { "url": "https://one.example/config.json", "cachedConfigJson": "{}" },
              { "url": "http://plain.example/config.json", "name": "Plain" },
              { "url": "relative/config.json", "name": "Relative" },
              { "url": "HTTPS://ONE.EXAMPLE/config.json", "name": "Duplicate" },
              { "id": "two", "url": "https://two.example/config.json", "name": "Two" }
            ]
            """);

        var settings = await _store.LoadAsync();

        // Expected trace: the first entry is named after its host, the http and relative URLs are
        // refused, the upper-case copy of the first URL counts as a duplicate, and "Two" keeps its
        // given name.
        Assert.Equal(["one.example", "Two"], settings.Profiles.Select(p => p.Name));
        Assert.False(string.IsNullOrWhiteSpace(settings.Profiles[0].Id));
        // Cached config from the bundled file is not carried over on import.
        Assert.Null(settings.Profiles[0].CachedConfigJson);
        Assert.Equal(settings.Profiles[0].Id, settings.LastSelectedProfileId);
        Assert.Equal("https://one.example/config.json", settings.LastSelectedUrl);
        // With the bundled file gone, the second load can only come from the saved profiles file,
        // which shows the import was written with the same generated ids.
        File.Delete(AppPaths.BundledProfilesPath);
        var saved = await _store.LoadAsync();
        Assert.Equal(settings.Profiles.Select(p => p.Id), saved.Profiles.Select(p => p.Id));
    }

    [Fact]
    public async Task SaveAsyncThenLoadAsyncRoundTrips()
    {
        // A +3 hour offset checks that the validation time keeps its offset through the save.
        var validatedAt = new DateTimeOffset(2026, 12, 1, 8, 30, 0, TimeSpan.FromHours(3));
        var settings = new AppSettings { LastSelectedProfileId = "home", LastSelectedUrl = "https://home.example/c" };
        settings.Profiles.Add(new ProfileEntry
        {
            Id = "home", Name = "Home", Url = "https://home.example/c", CachedConfigJson = "{\"log\":{}}", CachedConfigValidatedAt = validatedAt
        });

        await _store.SaveAsync(settings);
        var loaded = await _store.LoadAsync();

        // Comparing serialized forms checks every property, and the two lists, in one assertion.
        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(loaded));
    }

    [Fact]
    public async Task LoadAsyncIgnoresMalformedBundledFileAndWritesNothing()
    {
        await File.WriteAllTextAsync(AppPaths.BundledProfilesPath, "[{ not json");

        var settings = await _store.LoadAsync();

        Assert.Empty(settings.Profiles);
        // No profiles file means the failed import saved nothing.
        Assert.False(File.Exists(AppPaths.ProfilesPath));
    }
}
