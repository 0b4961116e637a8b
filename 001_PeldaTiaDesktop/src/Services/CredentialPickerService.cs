/*
 * Asks the system for a saved password through AuthenticationServices and returns the chosen
 * username and password, or null. The public method lets one request run at a time using an
 * interlocked flag. The core method builds an ASAuthorizationController, attaches a handler as
 * both delegate and presentation provider, starts the request on the main thread and awaits a
 * TaskCompletionSource that the handler completes. Dismissal and non-password results yield null,
 * other errors surface as NSErrorException, and cancelling the token cancels the task.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using PeldaTia.UI.Shared.Services;
using AuthenticationServices;
using Foundation;
using UIKit;

namespace PeldaTia.Desktop.Services;

/// <summary>
/// macOS Catalyst implementation of <see cref="ICredentialPickerService"/>.
/// Triggers the native macOS AutoFill dropdown (1Password / iCloud Keychain /
/// third-party credential providers) above the username and password fields.
/// Same <see cref="ASAuthorizationPasswordProvider"/> path as iOS.
/// </summary>
public sealed class CredentialPickerService : ICredentialPickerService
{
    /// <summary>
    /// 0 when idle, 1 while a request runs; changed only through Interlocked so two concurrent
    /// callers cannot both start a request.
    /// </summary>
    private int _requestInFlight;

    public bool IsSupported => true;

    public async Task<SavedCredential?> GetPasswordCredentialAsync(CancellationToken cancellationToken = default)
    {
        // Swaps 0 to 1 atomically; a caller that finds 1 gets null at once instead of waiting for
        // the running request.
        if (Interlocked.CompareExchange(ref _requestInFlight, 1, 0) != 0)
        {
            Debug.WriteLine("[CredentialPicker] GetPasswordCredentialAsync skipped — request already in flight");
            return null;
        }

        // The finally resets the flag even when the core call throws or is cancelled, so one
        // failed request does not block later ones.
        try { return await GetPasswordCredentialCoreAsync(cancellationToken); }
        finally { Interlocked.Exchange(ref _requestInFlight, 0); }
    }

    private async Task<SavedCredential?> GetPasswordCredentialCoreAsync(CancellationToken cancellationToken)
    {
        var provider = new ASAuthorizationPasswordProvider();
        var request = provider.CreateRequest();

        var controller = new ASAuthorizationController(new[] { (ASAuthorizationRequest)request });
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // native callback that completes the task.
        var tcs = new TaskCompletionSource<SavedCredential?>(TaskCreationOptions.RunContinuationsAsynchronously);

        // The same handler completes the task and supplies the window the picker is anchored to.
        var handler = new AuthorizationHandler(tcs);
        controller.PresentationContextProvider = handler;
        controller.WeakDelegate = handler;

        // TrySetCanceled is used because the handler may already have completed the task;
        // disposing the registration on return stops a late cancel from firing.
        using var ctrRegistration = cancellationToken.Register(() =>
            tcs.TrySetCanceled(cancellationToken));

        try
        {
            // PerformRequests is native UI work, so it starts on the main thread; the result
            // arrives later through the handler, not from this call.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                Debug.WriteLine("[CredentialPicker] Presenting AutoFill request on macOS");
                controller.PerformRequests();
            });

            // ConfigureAwait(false) lets the caller resume on any thread once the handler or the
            // token completes the task.
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            // Detaches the handler whether the request succeeded, failed or was cancelled.
            controller.PresentationContextProvider = null;
            controller.WeakDelegate = null;
        }
    }

    internal sealed class AuthorizationHandler : NSObject,
        IASAuthorizationControllerDelegate,
        IASAuthorizationControllerPresentationContextProviding
    {
        /// <summary>
        /// Every completion uses a TrySet method, so a second callback or an earlier cancellation
        /// is ignored rather than throwing.
        /// </summary>
        private readonly TaskCompletionSource<SavedCredential?> _tcs;

        public AuthorizationHandler(TaskCompletionSource<SavedCredential?> tcs)
        {
            _tcs = tcs;
        }

        [Export("authorizationController:didCompleteWithAuthorization:")]
        public void DidComplete(ASAuthorizationController controller, ASAuthorization authorization)
        {
            // A password credential becomes a SavedCredential with a null user or password
            // replaced by an empty string; any other credential type completes with null.
            if (authorization.GetCredential<ASPasswordCredential>() is { } pwCredential)
            {
                // Logs only whether a user name exists, never its value.
                Debug.WriteLine($"[CredentialPicker] Credential picked (macOS): user={(string.IsNullOrEmpty(pwCredential.User) ? "<empty>" : "<present>")}");
                _tcs.TrySetResult(new SavedCredential(pwCredential.User ?? "", pwCredential.Password ?? ""));
            }
            else
            {
                Debug.WriteLine("[CredentialPicker] Authorization completed with non-password credential — ignoring");
                _tcs.TrySetResult(null);
            }
        }

        [Export("authorizationController:didCompleteWithError:")]
        public void DidComplete(ASAuthorizationController controller, NSError error)
        {
            // Mapping the NSError code onto ASAuthorizationError separates user cancellation from
            // real failures.
            var code = (ASAuthorizationError)(long)error.Code;
            if (code == ASAuthorizationError.Canceled)
            {
                Debug.WriteLine("[CredentialPicker] User dismissed credential picker (macOS)");
                // Dismissing the picker is a normal outcome and returns null, the same as a
                // non-password result.
                _tcs.TrySetResult(null);
                return;
            }
            Debug.WriteLine($"[CredentialPicker] Authorization failed (macOS): code={code}, desc={error.LocalizedDescription}");
            // Any other error reaches the awaiting caller as an NSErrorException.
            _tcs.TrySetException(new NSErrorException(error));
        }

        // Find the app's key window. On Mac Catalyst, window scenes include toolbar-host scenes
        // that aren't on a real window — filter to scenes that actually own a window.
        public UIWindow GetPresentationAnchor(ASAuthorizationController controller)
        {
            // Falls back from the key window to the first window of any window scene, and to a new
            // unattached UIWindow when there is none, so the method never returns null.
            var scenes = UIApplication.SharedApplication.ConnectedScenes
                .OfType<UIWindowScene>();

            var allWindows = scenes.SelectMany(s => s.Windows).ToList();
            var keyWindow = allWindows.FirstOrDefault(w => w.IsKeyWindow);
            return keyWindow ?? allWindows.FirstOrDefault() ?? new UIWindow();
        }
    }
}
