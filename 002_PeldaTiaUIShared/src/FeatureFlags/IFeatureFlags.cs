namespace PeldaTia.UI.Shared.FeatureFlags;

/// <summary>
/// Features each platform turns on or off.
/// </summary>
public interface IFeatureFlags
{
    bool FdaDrugLookup { get; }

    bool GuidanceWorkflows { get; }

    bool ShowUpsell { get; }

    bool AllowAccountCreation { get; }

    bool ShowGamification { get; }

    bool PatientHandout { get; }

    bool ShowInAppEvents { get; }
}
