/*
 * Persisted app state: the profile list plus the last selected profile id and URL.
 */
namespace JalnoRia.Windows.Models;

public sealed class AppSettings
{
    public List<ProfileEntry> Profiles { get; set; } = [];

    public string? LastSelectedProfileId { get; set; }

    public string? LastSelectedUrl { get; set; }
}
