using PeldaTia.UI.Shared.FeatureFlags;

namespace PeldaTia.Desktop.FeatureFlags;

/// <summary>
/// Features shown in the desktop app. Each is on: the desktop carries the code of every one of them.
/// </summary>
public class FeatureFlagsDesktop : IFeatureFlags
{
    public bool FdaDrugLookup => true;
    public bool GuidanceWorkflows => true;
    public bool ShowUpsell => true;
    public bool AllowAccountCreation => true;
    public bool ShowGamification => true;
    public bool PatientHandout => true;
    public bool ShowInAppEvents => true;
}
