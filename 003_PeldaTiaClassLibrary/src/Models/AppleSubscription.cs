/*
 * Holds one user's Apple in-app subscription record as plain settable properties, linking receipt,
 * transaction and expiry data to a user through UserId and the User navigation property.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace PeldaTia.ClassLibrary.Models
{
    public class AppleSubscription
    {
        public int Id { get; set; }

        public string UserId { get; set; }

        /// <summary>
        /// Apple keeps the original transaction ID the same across renewals, while TransactionId
        /// identifies each individual transaction.
        /// </summary>
        public string OriginalTransactionId { get; set; }

        public string TransactionId { get; set; }

        public string ProductId { get; set; }

        public string ReceiptData { get; set; }

        public int Status { get; set; }

        public DateTime ExpiresDate { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        public DateTime LastVerifiedAt { get; set; }

        public bool AutoRenewStatus { get; set; }

        public string Environment { get; set; }

        // Nullable fields for cancellation tracking
        public DateTime? CancellationDate { get; set; }

        public string? CancellationReason { get; set; }

        /// <summary>
        /// Nullable, so it can stay null until a notification ID is stored.
        /// </summary>
        public string? LastNotificationId { get; set; }

        // Navigation property
        public virtual AspNetUser User { get; set; }
    }
}
