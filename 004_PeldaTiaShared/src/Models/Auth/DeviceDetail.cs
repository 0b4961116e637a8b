namespace PeldaTia.Shared.Models.Auth;

/// <summary>
/// Describes the device and app build that a sign-in comes from.
/// </summary>
public class DeviceDetail
{
    public string Platform { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string DeviceType { get; set; } = string.Empty;
    public string Idiom { get; set; } = string.Empty;
    public string OSVersion { get; set; } = string.Empty;
    public string AppName { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public string AppBuild { get; set; } = string.Empty;
}
