/*
 * Holds an API version and base address; both start null despite non-nullable types.
 */
namespace PeldaTia.Shared.Models.Configuration;

public class ApiConfiguration
{
    public string Version { get; set; } = null!;
    public string BaseAddress { get; set; } = null!;
}
