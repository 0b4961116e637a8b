namespace PeldaTia.Shared.Services;

/// <summary>
/// Decides when to show the push notifications opt-in prompt.
/// </summary>
public interface IPushPromptCoordinator
{
    /// <summary>
    /// True if the prompt should be shown right now.
    /// </summary>
    Task<bool> ShouldShowAsync();

    /// <summary>Call after the prompt is rendered.</summary>
    void RecordShown();

    /// <summary>Call when the user taps Not Now.</summary>
    void RecordDismissed();

    /// <summary>Call when the user successfully enables notifications.</summary>
    void RecordEnabled();
}
