using PeldaTia.UI.Shared.FeatureFlags;

namespace PeldaTia.Desktop.FeatureFlags;

/// <summary>
/// Features in preview on the desktop: none yet.
/// </summary>
public class BetaFeaturesDesktop : IBetaFeatures
{
}
