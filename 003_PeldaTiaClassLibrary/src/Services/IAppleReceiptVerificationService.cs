using PeldaTia.ClassLibrary.Identity;

namespace PeldaTia.ClassLibrary.Services
{
    /// <summary>
    /// Verifies and tracks Apple App Store subscriptions.
    /// </summary>
    public interface IAppleReceiptVerificationService
    {
        /// <summary>
        /// Verifies an Apple receipt for a user.
        /// </summary>
        /// <param name="receiptData">The base64-encoded receipt data.</param>
        /// <param name="userId">The user ID.</param>
        /// <param name="isSandbox">Whether to verify against the sandbox environment.</param>
        /// <returns>Verification result with success status and details.</returns>
        Task<ReceiptVerificationResult> VerifyReceiptAsync(string receiptData, string userId, bool isSandbox);

        /// <summary>
        /// Gets the current subscription status for an Apple user.
        /// </summary>
        /// <param name="userId">The user ID.</param>
        /// <returns>True if the user has an active subscription, false otherwise.</returns>
        Task<bool> HasActiveAppleSubscriptionAsync(string userId);

        /// <summary>
        /// Gets the active Apple subscription for a user, if one exists.
        /// </summary>
        /// <param name="userId">The user ID.</param>
        /// <returns>The active Apple subscription, or null if none exists.</returns>
        Task<AppleSubscription?> GetActiveAppleSubscriptionAsync(string userId);

        /// <summary>
        /// Updates all subscription statuses based on their expiration dates.
        /// </summary>
        Task RefreshAllSubscriptionStatusesAsync();
    }
}
