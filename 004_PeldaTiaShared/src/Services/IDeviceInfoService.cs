using PeldaTia.Shared.Models.Auth;
using System.Runtime.CompilerServices;
namespace PeldaTia.Shared.Services;

public interface IDeviceInfoService
{
    /// <summary>
    /// Returns device details that are sent with auth requests.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] Task<DeviceDetail> GetDeviceDetailAsync();
}
