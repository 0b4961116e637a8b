using System.Runtime.CompilerServices;
namespace PeldaTia.Shared.Services;

/// <summary>
/// Service for managing user subscriptions across different platforms
/// </summary>
public interface ISubscriptionService
{
    /// <summary>
    /// Determines which subscription platform to use based on the current device
    /// </summary>
    /// <returns>The appropriate subscription platform</returns>
    [MethodImpl(MethodImplOptions.NoInlining)] Task<SubscriptionPlatform> GetSubscriptionPlatformAsync();

    /// <summary>
    /// Handles subscription action (subscribe or manage) for the current platform
    /// </summary>
    /// <param name="action">The subscription action to perform</param>
    /// <returns>True if the action was handled successfully</returns>
    [MethodImpl(MethodImplOptions.NoInlining)] Task<bool> HandleSubscriptionActionAsync(SubscriptionAction action);

    /// <summary>
    /// Checks if the user has an active subscription on the current platform
    /// </summary>
    /// <returns>True if subscription is active</returns>
    [MethodImpl(MethodImplOptions.NoInlining)] Task<bool> HasActiveSubscriptionAsync();

    /// <summary>
    /// Gets the current subscription status from the server
    /// </summary>
    /// <returns>Subscription status or null if error</returns>
    [MethodImpl(MethodImplOptions.NoInlining)] Task<string?> GetSubscriptionStatusAsync();

    /// <summary>
    /// Gets the subscription platform for the currently active subscription
    /// </summary>
    /// <returns>The platform of the active subscription</returns>
    [MethodImpl(MethodImplOptions.NoInlining)] Task<SubscriptionPlatform> GetActiveSubscriptionPlatformAsync();

    /// <summary>
    /// Gets the appropriate SKU for the current platform
    /// </summary>
    /// <returns>The SKU to use for purchases</returns>
    [MethodImpl(MethodImplOptions.NoInlining)] Task<SubscriptionSku> GetAppropriateSkuAsync();

    /// <summary>
    /// Checks if the user needs to be redirected to a different subscription platform
    /// (e.g., web user redirected to app for iOS purchase)
    /// </summary>
    /// <returns>The redirect action required, or null if no redirect needed</returns>
    [MethodImpl(MethodImplOptions.NoInlining)] Task<CrossgradeAction?> CheckCrossgradeRequiredAsync();

    /// <summary>
    /// Handles crossgrade action by opening the appropriate subscription store
    /// </summary>
    /// <param name="crossgradeAction">The crossgrade action to perform</param>
    /// <returns>Task that completes when action is handled</returns>
    [MethodImpl(MethodImplOptions.NoInlining)] Task HandleCrossgradeAsync(CrossgradeAction crossgradeAction);

    /// <summary>
    /// Restore purchases on platforms that support it (iOS)
    /// </summary>
    /// <returns>True if restore was successful</returns>
    [MethodImpl(MethodImplOptions.NoInlining)] Task<bool> RestorePurchasesAsync();
}

/// <summary>
/// Subscription platforms
/// </summary>
public enum SubscriptionPlatform
{
    /// <summary>Shopify web subscription</summary>
    Shopify,
    /// <summary>Apple In-App Purchase</summary>
    AppleIAP,
    /// <summary>Unknown/Unavailable</summary>
    Unknown
}

/// <summary>
/// Subscription actions
/// </summary>
public enum SubscriptionAction
{
    /// <summary>Subscribe to premium</summary>
    Subscribe,
    /// <summary>Manage existing subscription</summary>
    Manage
}

/// <summary>
/// Subscription SKUs
/// </summary>
public enum SubscriptionSku
{
    /// <summary>Member subscription</summary>
    Member,
    /// <summary>Non-member subscription</summary>
    NonMember
}

/// <summary>
/// A move of the user to another subscription platform; <see cref="None"/> when none is needed.
/// </summary>
public sealed class CrossgradeAction
{
    public static CrossgradeAction None { get; } = new();

    private CrossgradeAction()
    {
    }
}
