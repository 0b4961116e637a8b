namespace PeldaTia.ClassLibrary.Identity;

/// <summary>
/// Status of an Apple App Store subscription.
/// </summary>
public enum AppleSubscriptionStatus
{
    /// <summary>
    /// Subscription is active and not in a special state.
    /// </summary>
    Active = 1,

    /// <summary>
    /// Subscription has expired and is no longer active.
    /// </summary>
    Expired = 2,

    /// <summary>
    /// Subscription is in billing retry period.
    /// </summary>
    InBillingRetryPeriod = 3,

    /// <summary>
    /// Subscription is in grace period.
    /// </summary>
    InGracePeriod = 4,

    /// <summary>
    /// Subscription has been cancelled.
    /// </summary>
    Cancelled = 5,

    /// <summary>
    /// Subscription is pending renewal.
    /// </summary>
    PendingRenewal = 6
}
