/*
 * Flags an installed service version that is unparsable or below 1.2.0.
 */
namespace JalnoRia.Windows.Services;

public static class ServiceCompatibility
{
    public static readonly Version RequiredVersion = new(1, 2, 0);

    public static bool RequiresUpdate(string installedVersion)
    {
        // For example, "1.2" counts as older, because its missing build number compares below 0.
        return !Version.TryParse(installedVersion, out var parsed) || parsed < RequiredVersion;
    }
}
