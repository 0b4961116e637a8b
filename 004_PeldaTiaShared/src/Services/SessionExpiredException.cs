namespace PeldaTia.Shared.Services;

/// <summary>
/// Signals that the cached bearer token is dead or has been rejected by the
/// API, so the flow cannot recover without a full re-login.
///
/// Subclasses <see cref="OperationCanceledException"/> so code that already
/// lets <see cref="OperationCanceledException"/> escape unchanged also lets
/// this one through.
/// </summary>
public sealed class SessionExpiredException : OperationCanceledException
{
    /// <summary>
    /// Carries only a message and no inner exception or token, so callers that catch it still see
    /// it as a cancellation and get no failure details.
    /// </summary>
    public SessionExpiredException(string message) : base(message)
    {
    }

    /// <summary>
    /// True when <paramref name="exception"/> is an authentication failure:
    /// either our own <see cref="SessionExpiredException"/> or an
    /// <see cref="UnauthorizedAccessException"/>.
    /// </summary>
    public static bool IsTokenFailure(Exception exception) =>
        exception is SessionExpiredException or UnauthorizedAccessException;
}
