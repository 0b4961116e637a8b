// Stand-in for the product's backend API (not in the files): settings of the stand-in.
namespace PeldaTia.Stubs.ApiServer;

/// <summary>
/// Bound from the "StandIn" configuration section (e.g. --StandIn:AccessTokenLifetime 00:01:00);
/// a test may change them while the stand-in runs.
/// </summary>
public class StandInOptions
{
    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromMinutes(15);
    public TimeSpan RefreshTokenLifetime { get; set; } = TimeSpan.FromDays(30);
    /// <summary>HMAC key of the tokens; random for each start when empty.</summary>
    public string? SigningKey { get; set; }
    /// <summary>The desktop version published (Routes/UpdateRoutes.cs); none when empty, e.g. --StandIn:LatestVersion 1.2.0.</summary>
    public string? LatestVersion { get; set; }
    /// <summary>Versions below this one must update (the update is mandatory).</summary>
    public string? MinSupportedVersion { get; set; }
    /// <summary>Size of the installer file the download route serves, and its speed (0: as fast as it goes).</summary>
    public int UpdateFileSize { get; set; } = 3 * 1024 * 1024;
    public int UpdateBytesPerSecond { get; set; }
}
