/*
 * Declares an async source of the current device's auth-model DeviceDetail.
 */
using PeldaTia.Shared.Models.Auth;
namespace PeldaTia.Shared.Services;

public interface IDeviceInfoService
{
    Task<DeviceDetail> GetDeviceDetailAsync();
}
