/*
 * Service reply to a validation request, listing each problem found as text.
 */
namespace JalnoRia.Windows.Models;

public sealed class ProfileValidationResponse
{
    public List<string> Errors { get; set; } = [];
}
