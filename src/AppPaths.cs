/*
 * Builds per-user paths, recomputed on every read: saved profiles under local application data,
 * bundled profiles in the application base directory.
 */
namespace JalnoRia.Windows.Services;

public static class AppPaths
{
    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalnoRia");

    public static string ProfilesPath => Path.Combine(DataDirectory, "profiles.json");

    public static string BundledProfilesPath => Path.Combine(AppContext.BaseDirectory, "bundled-profiles.json");
}
