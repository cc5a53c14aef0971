// One walk through the services layer as the client uses it: load the profiles, download and migrate
// a config, make sure the background service is current, validate and start the config, cache it on
// its profile, print the status and a redacted performance snapshot, and stop again.
using System.Text.Json;
using JalnoRia.Windows.Services;

var cancellationToken = CancellationToken.None;
var store = new ProfileStore();
var settings = await store.LoadAsync();
var selected = settings.Profiles.FirstOrDefault(profile => profile.Id == settings.LastSelectedProfileId);
var url = args.Length > 0 ? args[0] : selected?.Url;
if (string.IsNullOrWhiteSpace(url))
{
    Console.Error.WriteLine("No config URL: pass one as the first argument, or select a profile.");
    return 1;
}

var config = await new RemoteConfigClient().DownloadAsync(url, cancellationToken);
config = new SingBoxConfigNormalizer().Normalize(config, Console.WriteLine);

var client = new JalnoRiaServiceClient();
var status = await client.GetStatusAsync(cancellationToken);
if (ServiceCompatibility.RequiresUpdate(status.Version))
{
    await new ServiceInstaller().InstallAsync(Console.WriteLine, cancellationToken);
}

var validation = await client.ValidateAsync(config, cancellationToken);
if (validation.Errors.Count > 0)
{
    validation.Errors.ForEach(error => Console.WriteLine($"Invalid config: {error}"));
    return 1;
}

var validatedAt = DateTimeOffset.UtcNow;
status = await client.StartAsync(config, cancellationToken);
if (selected?.Url == url)
{
    selected.CachedConfigJson = config;
    selected.CachedConfigValidatedAt = validatedAt;
    await store.SaveAsync(settings);
}

Console.WriteLine($"Running: {status.IsRunning} (service {status.Version})");
using (var recorder = new PerformanceHistoryRecorder(AppPaths.DataDirectory))
{
    var snapshot = JsonSerializer.SerializeToElement(recorder.Snapshot(DateTimeOffset.UtcNow));
    Console.WriteLine(DiagnosticPrivacy.Json(snapshot));
}

status = await client.StopAsync(cancellationToken);
Console.WriteLine($"Running: {status.IsRunning}");
return 0;
