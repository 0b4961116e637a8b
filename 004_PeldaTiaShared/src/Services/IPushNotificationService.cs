namespace PeldaTia.Shared.Services;

/// <summary>
/// Cross-platform abstraction over APNS (iOS) and FCM (Android) push notifications.
/// </summary>
public interface IPushNotificationService
{
    /// <summary>True once an FCM/APNS token has been obtained and stored locally.</summary>
    bool IsRegistered { get; }

    /// <summary>Currently cached device token, or null if InitializeAsync has not yet succeeded.</summary>
    string? CurrentToken { get; }

    /// <summary>
    /// Raised when the OS rotates the device token (FCM refresh or APNS reassignment).
    /// Subscribers should re-call DevicesRegister so the server has the current token.
    /// </summary>
    event EventHandler<string>? TokenChanged;

    /// <summary>
    /// Raised when the user taps or swipes a notification. data carries the
    /// payload fields from the notification body.
    /// </summary>
    event EventHandler<PushNotificationPayload>? NotificationOpened;

    /// <summary>
    /// Bootstrap at app start: request OS permission, obtain device token, register with backend.
    ///
    /// Subsequent token-refresh events should call
    /// <see cref="EnsureRegistrationIfPermittedAsync"/>, which does NOT prompt for OS permission.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True on success, false if permission denied or token unavailable.</returns>
    Task<bool> InitializeAsync(CancellationToken ct = default);

    /// <summary>
    /// Does NOT prompt the user for notification permission; ensures the device token
    /// is registered with the backend if the OS already granted permission.
    ///
    /// Use <see cref="InitializeAsync"/> when the user explicitly opts in (permission prompt).
    /// </summary>
    Task<bool> EnsureRegistrationIfPermittedAsync(CancellationToken ct = default);

    /// <summary>
    /// OS-level authorization status. Lets the UI distinguish "user explicitly denied"
    /// from "user can still be prompted".
    /// </summary>
    Task<PushAuthorizationStatus> GetAuthorizationStatusAsync();

    /// <summary>
    /// Server-side enabled flag for this device.
    /// </summary>
    Task<bool?> GetServerEnabledAsync(CancellationToken ct = default);

    /// <summary>Pause/resume push delivery server-side. OS permission unchanged.</summary>
    Task<bool> SetEnabledAsync(bool enabled, CancellationToken ct = default);

    /// <summary>Subscribe this device to a topic.</summary>
    Task SubscribeToTopicAsync(string topic, CancellationToken ct = default);

    /// <summary>Unsubscribe this device from a topic.</summary>
    Task UnsubscribeFromTopicAsync(string topic, CancellationToken ct = default);

    /// <summary>Full deregister.</summary>
    Task UnregisterAsync(CancellationToken ct = default);
}

/// <summary>OS-level notification authorization state.</summary>
public enum PushAuthorizationStatus
{
    /// <summary>
    /// No prompt has been shown yet, so InitializeAsync can still ask the user.
    /// </summary>
    NotDetermined,
    /// <summary>
    /// The app cannot prompt again; only the OS settings can restore permission.
    /// </summary>
    Denied,
    Authorized,
    /// <summary>
    /// Notifications can be delivered without the user having given full permission.
    /// </summary>
    Provisional
}
