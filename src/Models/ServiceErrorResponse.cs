/*
 * Body shape the service uses to carry a message when a request fails.
 */
namespace JalnoRia.Windows.Models;

public sealed class ServiceErrorResponse
{
    public string? Error { get; set; }
}
