using System.Runtime.CompilerServices;
namespace PeldaTia.Shared.Services;

/// <summary>
/// Decides when to show the push notifications opt-in prompt.
/// </summary>
public interface IPushPromptCoordinator
{
    /// <summary>
    /// True if the prompt should be shown right now.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] Task<bool> ShouldShowAsync();

    /// <summary>Call after the prompt is rendered.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] void RecordShown();

    /// <summary>Call when the user taps Not Now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] void RecordDismissed();

    /// <summary>Call when the user successfully enables notifications.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] void RecordEnabled();
}
