using System.Runtime.CompilerServices;
namespace PeldaTia.Shared.Services;

/// <summary>
/// Service interface for platform-specific modal dialogs and UI elements
/// </summary>
public interface IModalService
{
    /// <summary>
    /// Shows the platform-specific subscription modal
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] Task ShowAppleSubscriptionModalAsync();

    /// <summary>
    /// Gets the appropriate upgrade action for the current platform
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] Task HandleUpgradeRequestAsync();
}
