using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PeldaTia.ClassLibrary.Identity
{
    /// <summary>
    /// Represents an Apple App Store subscription for a user.
    /// </summary>
    public class AppleSubscription
    {
        /// <summary>
        /// The unique index on OriginalTransactionId makes this one row per Apple subscription
        /// chain; renewals update the row instead of adding one.
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// The user ID that owns this subscription.
        /// </summary>
        public required string UserId { get; set; }

        /// <summary>
        /// The original Apple transaction ID (remains constant across renewals).
        /// </summary>
        public required string OriginalTransactionId { get; set; }

        /// <summary>
        /// The current Apple transaction ID for this renewal period.
        /// </summary>
        public required string TransactionId { get; set; }

        /// <summary>
        /// The Apple App Store product ID.
        /// </summary>
        public required string ProductId { get; set; }

        /// <summary>
        /// The raw base64-encoded receipt data.
        /// </summary>
        public required string ReceiptData { get; set; }

        /// <summary>
        /// "Production" or "Sandbox".
        /// </summary>
        public string Environment { get; set; } = "Production";

        /// <summary>
        /// Current status of the subscription.
        /// </summary>
        public AppleSubscriptionStatus Status { get; set; }

        /// <summary>
        /// The date the current subscription period expires (UTC).
        /// </summary>
        public DateTime ExpiresDate { get; set; }

        /// <summary>
        /// The date this subscription record was created (UTC).
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// The date this subscription record was last updated (UTC).
        /// </summary>
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// The date the receipt was last verified (UTC).
        /// </summary>
        public DateTime LastVerifiedAt { get; set; }

        /// <summary>
        /// Whether the user is set to auto-renew.
        /// </summary>
        public bool AutoRenewStatus { get; set; }

        /// <summary>
        /// The date the subscription was cancelled (UTC), if applicable.
        /// </summary>
        public DateTime? CancellationDate { get; set; }

        /// <summary>
        /// Apple's cancellation reason code.
        /// </summary>
        public string? CancellationReason { get; set; }

        /// <summary>
        /// The last notification ID processed for this subscription.
        /// </summary>
        public string? LastNotificationId { get; set; }

        // Navigation property
        public virtual ApplicationUser? User { get; set; }
    }
}
