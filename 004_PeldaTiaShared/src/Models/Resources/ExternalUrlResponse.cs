/*
 * Carries one external URL, which is null until set.
 */
namespace PeldaTia.Shared.Models.Resources;

public class ExternalUrlResponse
{
    public string ExternalUrl { get; set; } = null!;
}
