/*
 * Service state as reported back: whether it is running and its version string.
 */
namespace JalnoRia.Windows.Models;

public sealed class ServiceStatus
{
    public bool IsRunning { get; set; }

    public string Version { get; set; } = "";
}
