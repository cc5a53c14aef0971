/*
 * Request body carrying the config text the service is asked to run.
 */
namespace JalnoRia.Windows.Models;

public sealed class ServiceStartRequest
{
    public string ConfigJson { get; set; } = "";
}
