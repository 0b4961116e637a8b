/*
 * Reports the device locale from the current UI culture; the rest comes from the shared base
 * class.
 */
using System.Globalization;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Services;

namespace PeldaTia.Desktop.Services;

public class LocalizationServiceDesktop : LocalizationServiceBase
{
    public LocalizationServiceDesktop(IAppStorage storage) : base(storage)
    {
    }

    public override Task<string> GetDeviceLocaleAsync()
    {
        // Returns a culture name such as "en-US", or "en" if the name is null.
        return Task.FromResult(CultureInfo.CurrentUICulture.Name ?? "en");
    }
}
