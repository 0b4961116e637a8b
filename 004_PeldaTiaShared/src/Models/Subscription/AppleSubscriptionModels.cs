/*
 * Apple subscription shapes: a short status answer, a receipt to verify, an empty refresh request
 * and full stored details.
 */
namespace PeldaTia.Shared.Models.Subscription
{
    public class AppleSubscriptionStatusResponse
    {
        public bool HasActiveSubscription { get; set; }
        /// <summary>
        /// These strings have no initializer, so an unset ProductId or Status is null.
        /// </summary>
        public string ProductId { get; set; }
        public DateTime? ExpiresDate { get; set; }
        public string Status { get; set; }
        public bool? AutoRenewStatus { get; set; }
    }

    public class RefreshSubscriptionRequest
    {
    }

    public class VerifyReceiptRequest
    {
        /// <summary>
        /// required makes an object initializer set ReceiptData, or the code does not compile.
        /// </summary>
        public required string ReceiptData { get; set; }
    }

    public class AppleSubscriptionDetailsResponse
    {
        public required string ProductId { get; set; }
        public required string Status { get; set; }
        /// <summary>
        /// Unlike the status answer, these fields are not nullable, so unset values read as
        /// DateTime.MinValue and false.
        /// </summary>
        public DateTime ExpiresDate { get; set; }
        public bool AutoRenewStatus { get; set; }
        public required string Environment { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime LastVerifiedAt { get; set; }
    }
}
