namespace PeldaTia.UI.Shared.FeatureFlags;

/// <summary>
/// Features in preview on a platform; none is read yet.
/// </summary>
public interface IBetaFeatures
{
}
