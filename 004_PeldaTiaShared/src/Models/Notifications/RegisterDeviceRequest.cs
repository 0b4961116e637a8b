/*
 * Request and result shapes for registering a push device, unregistering it, switching it on or
 * off, and reporting its state. Each request names the device by its FCM token.
 */
namespace PeldaTia.Shared.Models.Notifications;

public class RegisterDeviceRequest
{
    public string FcmToken { get; set; } = null!;
    public string Platform { get; set; } = null!;
    public string AppVersion { get; set; } = null!;
    public string DeviceModel { get; set; } = null!;
    public string InstallId { get; set; } = null!;
    public string Timezone { get; set; } = null!;
    public string Locale { get; set; } = null!;
}

public class UnregisterDeviceRequest
{
    public string FcmToken { get; set; } = null!;
}

public class ToggleDeviceEnabledRequest
{
    public string FcmToken { get; set; } = null!;
    public bool Enabled { get; set; }
}

public class DeviceRegistrationResult
{
    public bool Success { get; set; }
    /// <summary>
    /// DateTime carries no fixed Kind, so only the name marks this as UTC; whoever fills it must
    /// supply a UTC value.
    /// </summary>
    public DateTime LastSeenUtc { get; set; }
    public bool IsActive { get; set; }
}

public class DeviceStateResult
{
    public bool Registered { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// IsEnabled is a separate flag from IsActive; the Enabled value of ToggleDeviceEnabledRequest
    /// is what a toggle sends.
    /// </summary>
    public bool IsEnabled { get; set; }
}
