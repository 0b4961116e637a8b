using Microsoft.Extensions.Localization;

namespace PeldaTia.UI.Shared.Utilities;

/// <summary>
/// "5 minutes ago" style texts from a UTC time, in the current UI language.
/// </summary>
public static class RelativeTime
{
    public static string Format(DateTime utc, IStringLocalizer loc)
    {
        var elapsed = DateTime.UtcNow - utc;

        if (elapsed.TotalMinutes < 1)
            return loc["History_JustNow"];
        if (elapsed.TotalHours < 1)
            return string.Format(loc["History_MinutesAgo"], (int)elapsed.TotalMinutes);
        if (elapsed.TotalDays < 1)
            return string.Format(loc["History_HoursAgo"], (int)elapsed.TotalHours);
        return string.Format(loc["History_DaysAgo"], (int)elapsed.TotalDays);
    }
}
