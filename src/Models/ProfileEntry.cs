/*
 * One saved profile: an id, a name and a config URL, plus optionally the last config text and the
 * time it was validated.
 */
namespace JalnoRia.Windows.Models;

public sealed class ProfileEntry
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string Url { get; set; } = "";

    public string? CachedConfigJson { get; set; }

    public DateTimeOffset? CachedConfigValidatedAt { get; set; }
}
