/*
 * Builds the device description sent to the server from MAUI device and app information. It
 * reports the platform as "MacCatalyst" on Mac Catalyst and "Windows" everywhere else. Helpers
 * also produce an identifier that is kept in preferences and a display name.
 */
using PeldaTia.Shared.Models;
using PeldaTia.Shared.Models.Auth;
using PeldaTia.Shared.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace PeldaTia.Desktop.Services;

public class DeviceInfoServiceDesktop : IDeviceInfoService
{
    public async Task<DeviceDetail> GetDeviceDetailAsync()
    {
        // All values come from synchronous properties, so the result is wrapped in an already
        // completed task.
        return await Task.FromResult(new DeviceDetail
        {
            Platform = GetPlatform(),
            Model = Microsoft.Maui.Devices.DeviceInfo.Model ?? "Desktop",
            Manufacturer = Microsoft.Maui.Devices.DeviceInfo.Manufacturer ?? "Unknown",
            DeviceType = Microsoft.Maui.Devices.DeviceInfo.DeviceType.ToString(),
            Idiom = Microsoft.Maui.Devices.DeviceInfo.Idiom.ToString(),
            OSVersion = GetOSVersion(),
            AppName = AppInfo.Name,
            AppVersion = GetAppVersion(),
            AppBuild = AppInfo.BuildString
        });
    }

    /// <summary>
    /// Creates a GUID on first call and saves it in preferences, so later calls return the same
    /// value until preferences are cleared.
    /// </summary>
    private string GetDeviceId()
    {
        // Get or create a unique device ID
        var deviceId = Preferences.Get("DeviceId", string.Empty);
        if (string.IsNullOrEmpty(deviceId))
        {
            deviceId = Guid.NewGuid().ToString();
            Preferences.Set("DeviceId", deviceId);
        }
        return deviceId;
    }
    
    private string GetDeviceName()
    {
        return $"{Microsoft.Maui.Devices.DeviceInfo.Name} ({Microsoft.Maui.Devices.DeviceInfo.Platform})";
    }
    
    private string GetOSVersion()
    {
        return $"{Microsoft.Maui.Devices.DeviceInfo.Platform} {Microsoft.Maui.Devices.DeviceInfo.VersionString}";
    }
    
    private string GetAppVersion()
    {
        return AppInfo.VersionString;
    }
    
    private string GetPlatform()
    {
        return OperatingSystem.IsMacCatalyst() ? "MacCatalyst" : "Windows";
    }
    
    private bool IsPhysicalDevice()
    {
        return true; // Desktop is always a physical device
    }
}
