/*
 * Checks App Store receipts against Apple's verifyReceipt endpoint and mirrors the outcome into
 * the AppleSubscriptions table. VerifyReceiptAsync validates the input locally, posts it with the
 * configured shared secret through TryVerifyWithApple, and maps Apple's status code to a
 * ReceiptVerificationResult. On status 0 it hands the response to ProcessVerifiedReceiptAsync,
 * which picks the newest transaction, gets a status from DetermineSubscriptionStatus, and then
 * inserts or updates a row keyed by original transaction id. The lookup methods read rows whose
 * stored status counts as live, and the refresh method runs verification again on stale live rows
 * using their saved receipt. The classes at the end describe the JSON read from Apple and the
 * result handed back to callers.
 */
namespace PeldaTia.ClassLibrary.Services;

using PeldaTia.ClassLibrary.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Service for verifying Apple App Store receipts and managing subscriptions
/// </summary>
public class AppleReceiptVerificationService(
    ApplicationDbContext context,
    HttpClient httpClient,
    IConfiguration configuration,
    ILogger<AppleReceiptVerificationService> logger) : IAppleReceiptVerificationService
{
    // Settings Apple:ProductionUrl and Apple:SandboxUrl can point these at another endpoint.
    private string ProductionUrl => configuration["Apple:ProductionUrl"] ?? "https://buy.itunes.apple.com/verifyReceipt";
    /// <summary>
    /// Both properties are expression-bodied, so they read configuration on every access rather
    /// than caching a value.
    /// </summary>
    private string SandboxUrl => configuration["Apple:SandboxUrl"] ?? "https://sandbox.itunes.apple.com/verifyReceipt";

    /// <summary>
    /// Verify an Apple receipt with Apple's validation API
    /// </summary>
    public async Task<ReceiptVerificationResult> VerifyReceiptAsync(string receiptData, string userId, bool isSandbox)
    {
        // The outer catch turns any exception into a failed result whose Error is the exception
        // message, so callers get a result rather than an exception. This covers the
        // missing-secret throw below, HTTP or JSON failures rethrown by TryVerifyWithApple, and
        // save failures from ProcessVerifiedReceiptAsync.
        try
        {
            // receiptData?.Length ?? 0 logs 0 for a null receipt, so this line cannot throw before
            // the null check below.
            logger.LogWarning("Starting Apple receipt verification for user {UserId} (receipt length: {ReceiptLength})", userId, receiptData?.Length ?? 0);

            // Validate receipt data basic requirements
            if (string.IsNullOrWhiteSpace(receiptData))
            {
                logger.LogError("Receipt data is null or empty for user {UserId}", userId);
                return new ReceiptVerificationResult
                {
                    Success = false,
                    Error = "Receipt data is required"
                };
            }

            // Validate base64 encoding
            try
            {
                // Decoding is only a local format check. The bytes are discarded, and the original
                // base64 string is what gets sent to Apple. For example, "AAAA" decodes to 3 bytes
                // and passes, while "A!" throws FormatException.
                var decodedBytes = Convert.FromBase64String(receiptData);
                if (decodedBytes.Length == 0)
                {
                    logger.LogError("Receipt data decoded to empty byte array for user {UserId}", userId);
                    return new ReceiptVerificationResult
                    {
                        Success = false,
                        Error = "Receipt data is invalid"
                    };
                }
                
                logger.LogInformation("Receipt data validated - base64 decoded to {ByteLength} bytes for user {UserId}", decodedBytes.Length, userId);
            }
            catch (FormatException ex)
            {
                logger.LogError(ex, "Receipt data is not valid base64 for user {UserId}. Receipt length: {ReceiptLength} bytes", userId, receiptData?.Length ?? 0);
                return new ReceiptVerificationResult
                {
                    Success = false,
                    Error = "Receipt data is not properly base64 encoded"
                };
            }

            // A missing secret is treated as a configuration error, so it throws instead of
            // returning. The outer catch then reports "Apple shared secret not configured" as the
            // Error.
            var sharedSecret = configuration["Apple:SharedSecret"];
            if (string.IsNullOrEmpty(sharedSecret))
            {
                logger.LogError("Apple shared secret not configured for user {UserId}. Shared secret {SharedSecret}", userId, sharedSecret);
                throw new InvalidOperationException("Apple shared secret not configured");
            }

            // The receipt goes out as the caller's base64 string, unchanged, together with the
            // shared secret as the password field.
            var requestBody = new Dictionary<string, object>
            {
                ["receipt-data"] = receiptData,
                ["password"] = sharedSecret,
                ["exclude-old-transactions"] = true
            };

            var json = JsonSerializer.Serialize(requestBody);
            // This same content object is passed again to the retry calls in the 21007 and 21008
            // branches.
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            logger.LogInformation("Trying Apple production environment first for user {UserId}", userId);
            // isSandbox chooses only the first endpoint. The other endpoint is tried only when
            // Apple reports an environment mismatch in the switch below.
            var url = isSandbox ? SandboxUrl : ProductionUrl;

            logger.LogInformation("Verifying receipt for user {UserId} using {Environment} URL", userId, isSandbox ? "Sandbox" : "Production");
            var response = await TryVerifyWithApple(url, content);

            logger.LogInformation("Apple verification response for user {UserId} - Status: {Status}, Environment: {Environment}", userId, response.Status, response.Environment);

            // Process the response
            switch (response.Status)
            {
                // Only status 0, directly or after a retry, reaches ProcessVerifiedReceiptAsync.
                // Every other branch returns without touching AppleSubscriptions.
                case 0:
                    // Valid receipt
                    logger.LogInformation("Apple receipt verification successful for user {UserId}, processing receipt", userId);
                    // This call is awaited before success is returned. If the save fails and
                    // rethrows, the outer catch turns the call into a failed result even though
                    // Apple accepted the receipt.
                    await ProcessVerifiedReceiptAsync(response, userId, receiptData);
                    logger.LogInformation("Apple receipt verification completed successfully for user {UserId} in {Environment} with {TransactionCount} transactions", 
                        userId, response.Environment, response.LatestReceiptInfo?.Count ?? 0);
                    // AppleResponse is attached for success and for Apple-reported failures. Local
                    // validation failures and exceptions leave it null.
                    return new ReceiptVerificationResult { Success = true, AppleResponse = response };

                case 21002: // Malformed or missing data
                    logger.LogError("Apple receipt verification failed for user {UserId} - Status 21002: The data in the receipt-data property was malformed or missing. Receipt length: {ReceiptLength} bytes", userId, receiptData?.Length ?? 0);
                    return new ReceiptVerificationResult
                    {
                        Success = false,
                        Error = "Receipt data is malformed. Please try again or contact support.",
                        AppleResponse = response
                    };

                case 21003: // Receipt could not be authenticated
                    logger.LogError("Apple receipt verification failed for user {UserId} - Status 21003: The receipt could not be authenticated. Receipt length: {ReceiptLength} bytes", userId, receiptData?.Length ?? 0);
                    return new ReceiptVerificationResult
                    {
                        Success = false,
                        Error = "Receipt could not be authenticated",
                        AppleResponse = response
                    };

                case 21004: // Shared secret mismatch
                    logger.LogError("Apple receipt verification failed for user {UserId} - Status 21004: The shared secret does not match. Receipt length: {ReceiptLength} bytes", userId, receiptData?.Length ?? 0);
                    return new ReceiptVerificationResult
                    {
                        Success = false,
                        Error = "Configuration error. Please contact support.",
                        AppleResponse = response
                    };

                case 21005: // Receipt server unavailable
                    logger.LogError("Apple receipt verification failed for user {UserId} - Status 21005: The receipt server is not currently available. Receipt length: {ReceiptLength} bytes", userId, receiptData?.Length ?? 0);
                    return new ReceiptVerificationResult
                    {
                        Success = false,
                        Error = "Apple servers are temporarily unavailable. Please try again later.",
                        AppleResponse = response
                    };

                // Example: isSandbox is false and production answers 21007, so the sandbox URL is
                // tried. If sandbox answers 0, the receipt is processed and success is returned.
                // If sandbox answers anything else, the failed result still carries the first
                // response, not the retry's.
                case 21007: // Sandbox receipt sent to production
                    logger.LogWarning("Apple receipt verification for user {UserId} - Status 21007: Sandbox receipt sent to production. Receipt length: {ReceiptLength} bytes", userId, receiptData?.Length ?? 0);
                    if (!isSandbox)
                    {
                        // This is a sandbox receipt sent to production, retry with sandbox
                        logger.LogWarning("Retrying with sandbox URL for user {UserId}. Receipt length: {ReceiptLength} bytes", userId, receiptData?.Length ?? 0);
                        var sandboxResult = await TryVerifyWithApple(SandboxUrl, content);
                        if (sandboxResult.Status == 0)
                        {
                            await ProcessVerifiedReceiptAsync(sandboxResult, userId, receiptData);
                            return new ReceiptVerificationResult { Success = true, AppleResponse = sandboxResult };
                        }
                    }
                    return new ReceiptVerificationResult
                    {
                        Success = false,
                        Error = "Receipt environment mismatch",
                        AppleResponse = response
                    };

                // This mirrors the 21007 case. A retry against production happens only when the
                // first call went to sandbox. If that retry does not return 0, the original
                // sandbox response is returned.
                case 21008: // Production receipt sent to sandbox
                    logger.LogWarning("Apple receipt verification for user {UserId} - Status 21008: Production receipt sent to sandbox. Receipt length: {ReceiptLength} bytes", userId, receiptData?.Length ?? 0);
                    if (isSandbox)
                    {
                        // This is a production receipt sent to sandbox, retry with production
                        logger.LogWarning("Retrying with production URL for user {UserId}. Receipt length: {ReceiptLength} bytes", userId, receiptData?.Length ?? 0);
                        var productionResult = await TryVerifyWithApple(ProductionUrl, content);
                        if (productionResult.Status == 0)
                        {
                            await ProcessVerifiedReceiptAsync(productionResult, userId, receiptData);
                            return new ReceiptVerificationResult { Success = true, AppleResponse = productionResult };
                        }
                    }
                    return new ReceiptVerificationResult
                    {
                        Success = false,
                        Error = "Receipt environment mismatch",
                        AppleResponse = response
                    };

                // Any status not listed above ends here, and its number is placed in the Error
                // text, e.g. "Verification failed with status 21010".
                default:
                    logger.LogWarning("Apple receipt verification failed for user {UserId} - Unknown status: {Status}. Receipt length: {ReceiptLength} bytes", userId, response.Status, receiptData?.Length ?? 0);
                    return new ReceiptVerificationResult
                    {
                        Success = false,
                        Error = $"Verification failed with status {response.Status}",
                        AppleResponse = response
                    };
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error verifying Apple receipt for user {UserId} (receipt length: {ReceiptLength})", userId, receiptData?.Length ?? 0);
            return new ReceiptVerificationResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Check if user has an active Apple subscription
    /// </summary>
    public async Task<bool> HasActiveAppleSubscriptionAsync(string userId)
    {
        // True when at least one row for the user has one of the four statuses accepted by
        // GetActiveAppleSubscriptionAsync.
        var subscription = await GetActiveAppleSubscriptionAsync(userId);
        return subscription != null;
    }

    /// <summary>
    /// Get active Apple subscription for a user
    /// </summary>
    public async Task<AppleSubscription?> GetActiveAppleSubscriptionAsync(string userId)
    {
        // This query compares only the stored Status and never checks ExpiresDate against the
        // clock, so a row counts as live until a later verification rewrites its status. When
        // several rows qualify, ordering by ExpiresDate descending returns the one that runs
        // longest.
        return await context.AppleSubscriptions
            .Where(s => s.UserId == userId)
            .Where(s => s.Status == AppleSubscriptionStatus.Active ||
                       s.Status == AppleSubscriptionStatus.InGracePeriod ||
                       s.Status == AppleSubscriptionStatus.InBillingRetryPeriod ||
                       s.Status == AppleSubscriptionStatus.PendingRenewal)
            .OrderByDescending(s => s.ExpiresDate)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Refresh all active subscription statuses (called by background job)
    /// </summary>
    public async Task RefreshAllSubscriptionStatusesAsync()
    {
        // Only refresh subscriptions that haven't been verified in the last hour
        var cutoffTime = DateTime.UtcNow.AddHours(-1);
        
        // Same live-status set as GetActiveAppleSubscriptionAsync, limited to rows last verified
        // before the cutoff. Example: a run at 12:00 picks rows with LastVerifiedAt before 11:00.
        var subscriptionsToRefresh = await context.AppleSubscriptions
            .Where(s => s.Status == AppleSubscriptionStatus.Active ||
                       s.Status == AppleSubscriptionStatus.InGracePeriod ||
                       s.Status == AppleSubscriptionStatus.InBillingRetryPeriod ||
                       s.Status == AppleSubscriptionStatus.PendingRenewal)
            .Where(s => s.LastVerifiedAt < cutoffTime)
            .ToListAsync();

        // Rows are checked one after another, and each one costs at least one Apple call.
        foreach (var subscription in subscriptionsToRefresh)
        {
            try
            {
                // The returned result is discarded. Any update happens inside VerifyReceiptAsync,
                // which sets LastVerifiedAt on the matched row. isSandbox: false tries production
                // first and reaches sandbox only through the 21007 retry; the row's stored
                // Environment is not consulted. The catch keeps one failing row from ending the
                // loop.
                await VerifyReceiptAsync(subscription.ReceiptData, subscription.UserId, isSandbox: false);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to refresh subscription status for user {UserId}", subscription.UserId);
            }
        }
    }

    /// <summary>
    /// Try to verify receipt with specific Apple URL
    /// </summary>
    private async Task<AppleReceiptResponse> TryVerifyWithApple(string url, StringContent content)
    {
        // A non-success HTTP status does not throw here; the body is still read and parsed.
        // Exceptions from the request or from parsing are logged and rethrown to
        // VerifyReceiptAsync.
        try
        {
            logger.LogInformation("Sending request to Apple API: {Url}", url);
            var response = await httpClient.PostAsync(url, content);
            logger.LogInformation("Apple API response - Status: {StatusCode}", response.StatusCode);
            
            var responseJson = await response.Content.ReadAsStringAsync();
            
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning("Apple API returned non-success status: {StatusCode}, Response: {ResponseBody}", response.StatusCode, responseJson);
            }
            
            // An empty or non-JSON body throws JsonException at this point, and the catch below
            // logs and rethrows it.
            var deserializedResponse = JsonSerializer.Deserialize<AppleReceiptResponse>(responseJson) ?? new AppleReceiptResponse();
            logger.LogInformation("Apple response parsed - Status: {Status}, Environment: {Environment}", deserializedResponse.Status, deserializedResponse.Environment);
            
            return deserializedResponse;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Exception calling Apple API: {Url}", url);
            throw;
        }
    }

    /// <summary>
    /// Process a verified receipt and update database
    /// </summary>
    private async Task ProcessVerifiedReceiptAsync(AppleReceiptResponse appleResponse, string userId, string receiptData)
    {
        // Get the latest receipt info from either in_app array or latest_receipt_info
        var latestReceiptInfo = appleResponse.Receipt?.InApp ?? appleResponse.LatestReceiptInfo;
        
        // Receipt.InApp is used whenever it is non-null, and latest_receipt_info only when it is
        // null. Returning here saves nothing, yet VerifyReceiptAsync still reports success for
        // status 0.
        if (latestReceiptInfo == null || !latestReceiptInfo.Any())
        {
            logger.LogWarning("No receipt info in Apple response for user {UserId}", userId);
            return;
        }

        // The transaction count logged here is for the list chosen above, which may be the in_app
        // list rather than latest_receipt_info.
        logger.LogInformation("Processing {TransactionCount} transactions from Apple for user {UserId}", latestReceiptInfo.Count, userId);

        // Get the most recent transaction
        var latestTransaction = latestReceiptInfo
            .OrderByDescending(t => t.PurchaseDateMs)
            .First();
            
        // The ordering above compares PurchaseDateMs as text. That matches numeric order while the
        // values have the same digit count, e.g. "1700000000000" sorts after "1690000000000".
        var originalTransactionId = latestTransaction.OriginalTransactionId;
        // long.Parse throws on the default empty string when expires_date_ms is absent, and the
        // outer catch in VerifyReceiptAsync reports that. The resulting DateTime holds UTC ticks
        // with Kind Unspecified, and DetermineSubscriptionStatus compares those ticks with
        // DateTime.UtcNow.
        var expiresDate = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(latestTransaction.ExpiresDateMs)).DateTime;
        // A response without an environment field is recorded as "Production".
        var environment = appleResponse.Environment ?? "Production";

        // Determine subscription status
        var subscriptionStatus = DetermineSubscriptionStatus(
            expiresDate,
            latestTransaction);

        logger.LogWarning("Latest transaction for user {UserId} - Product: {ProductId}, Transaction: {TransactionId}, Expires: {ExpiresDate}, Status: {Status}", 
            userId, latestTransaction.ProductId, latestTransaction.TransactionId, expiresDate, subscriptionStatus);

        // Find or create subscription record
        var existingSubscription = await context.AppleSubscriptions
            .FirstOrDefaultAsync(s => s.OriginalTransactionId == originalTransactionId);

        // The match uses only OriginalTransactionId, not the user. A matched row keeps its
        // existing UserId while the fields below are overwritten.
        if (existingSubscription != null)
        {
            logger.LogInformation("Updating existing subscription for user {UserId}, transaction {OriginalTransactionId}", userId, originalTransactionId);
            
            // Update existing subscription
            existingSubscription.TransactionId = latestTransaction.TransactionId;
            existingSubscription.ProductId = latestTransaction.ProductId;
            // Storing the latest submitted receipt is what RefreshAllSubscriptionStatusesAsync
            // later sends back to Apple.
            existingSubscription.ReceiptData = receiptData;
            existingSubscription.ExpiresDate = expiresDate;
            existingSubscription.UpdatedAt = DateTime.UtcNow;
            // Setting LastVerifiedAt to now keeps this row out of the refresh job's one-hour
            // window.
            existingSubscription.LastVerifiedAt = DateTime.UtcNow;
            existingSubscription.Environment = environment;
            // The status is recomputed from the newest transaction each time, so an Expired row
            // can return to Active when a newer transaction arrives.
            existingSubscription.Status = subscriptionStatus;
            
            // Update auto-renewal status from pending renewal info
            if (appleResponse.PendingRenewalInfo != null && appleResponse.PendingRenewalInfo.Any())
            {
                // Only the first pending renewal entry is read. "1" becomes true, and any other
                // value, including the empty default, becomes false.
                var pendingRenewal = appleResponse.PendingRenewalInfo.First();
                existingSubscription.AutoRenewStatus = pendingRenewal.AutoRenewStatus == "1";
                logger.LogInformation("Updated auto-renewal status to {AutoRenewStatus} for user {UserId}", existingSubscription.AutoRenewStatus, userId);
            }
        }
        else
        {
            logger.LogInformation("Creating new subscription record for user {UserId}, transaction {OriginalTransactionId}", userId, originalTransactionId);
            
            // Create new subscription
            var newSubscription = new AppleSubscription
            {
                UserId = userId,
                OriginalTransactionId = originalTransactionId,
                TransactionId = latestTransaction.TransactionId,
                ProductId = latestTransaction.ProductId,
                ReceiptData = receiptData,
                ExpiresDate = expiresDate,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow,
                LastVerifiedAt = DateTime.UtcNow,
                Environment = environment,
                Status = subscriptionStatus,
                AutoRenewStatus = true // Default to true, will be updated if pending renewal info is available
            };
            
            // Update auto-renewal status from pending renewal info if available
            if (appleResponse.PendingRenewalInfo != null && appleResponse.PendingRenewalInfo.Any())
            {
                // Same rule as the update branch. Without pending renewal info, a new row keeps
                // the true set in the initializer.
                var pendingRenewal = appleResponse.PendingRenewalInfo.First();
                newSubscription.AutoRenewStatus = pendingRenewal.AutoRenewStatus == "1";
                logger.LogInformation("Set auto-renewal status to {AutoRenewStatus} for new subscription for user {UserId}", newSubscription.AutoRenewStatus, userId);
            }
            
            // Add only starts tracking the entity. Both branches are written by the single
            // SaveChangesAsync below.
            context.AppleSubscriptions.Add(newSubscription);
        }

        try
        {
            // Insert and update share this one save. A failure is logged and rethrown, and
            // VerifyReceiptAsync's outer catch reports it as a failed result.
            await context.SaveChangesAsync();
            logger.LogInformation("Successfully saved Apple subscription to database for user {UserId}, product {ProductId}, status {Status}, expires {ExpiresDate}", 
                userId, latestTransaction.ProductId, subscriptionStatus, expiresDate);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to save Apple subscription for user {UserId}, product {ProductId}, transaction {TransactionId}", 
                userId, latestTransaction.ProductId, latestTransaction.TransactionId);
            throw;
        }
    }

    /// <summary>
    /// Determine subscription status based on Apple data
    /// </summary>
    private static AppleSubscriptionStatus DetermineSubscriptionStatus(
        DateTime expiresDate,
        LatestReceiptInfo transaction)
    {
        // Example: an expiry 3 days ago falls within the 7 days, so the result is InGracePeriod.
        // An expiry 8 days ago gives Expired, and a future expiry gives Active. An expiry exactly
        // equal to now counts as expired and so enters the grace check.
        var now = DateTime.UtcNow;

        // Check if subscription is expired (simplified logic)
        if (expiresDate <= now)
        {
            // Check if still in grace period (7 days after expiration)
            var gracePeriodEnd = expiresDate.AddDays(7);
            if (now <= gracePeriodEnd)
            {
                return AppleSubscriptionStatus.InGracePeriod;
            }
            return AppleSubscriptionStatus.Expired;
        }

        // Default to active if not expired
        return AppleSubscriptionStatus.Active;
    }
}

/// <summary>
/// Apple receipt validation API response models
/// </summary>
public class AppleReceiptResponse
{
    /// <summary>
    /// 0 marks a valid receipt. VerifyReceiptAsync branches on the other codes, and the JSON
    /// default leaves 0 when the field is absent.
    /// </summary>
    [JsonPropertyName("status")]
    public int Status { get; set; }

    /// <summary>
    /// The value is stored as-is in the subscription's Environment, and a null becomes
    /// "Production".
    /// </summary>
    [JsonPropertyName("environment")]
    public string? Environment { get; set; }

    /// <summary>
    /// When present and its in_app list is non-null, this takes priority over LatestReceiptInfo in
    /// ProcessVerifiedReceiptAsync.
    /// </summary>
    [JsonPropertyName("receipt")]
    public AppleReceipt? Receipt { get; set; }

    /// <summary>
    /// This list is read only when Receipt or its in_app list is null.
    /// </summary>
    [JsonPropertyName("latest_receipt_info")]
    public List<LatestReceiptInfo>? LatestReceiptInfo { get; set; }

    /// <summary>
    /// Only the first entry's auto_renew_status is used by ProcessVerifiedReceiptAsync.
    /// </summary>
    [JsonPropertyName("pending_renewal_info")]
    public List<PendingRenewalInfo>? PendingRenewalInfo { get; set; }
}

public class AppleReceipt
{
    /// <summary>
    /// The initializer gives an empty list when in_app is absent from the JSON. An explicit null
    /// still ends up as null and lets latest_receipt_info be used.
    /// </summary>
    [JsonPropertyName("in_app")]
    public List<LatestReceiptInfo> InApp { get; set; } = new();
}

/// <summary>
/// Serves as the item type for both in_app and latest_receipt_info entries. Timestamps are kept as
/// the millisecond strings Apple sends and are parsed only where expiry is needed.
/// </summary>
public class LatestReceiptInfo
{
    [JsonPropertyName("cancellation_date_ms")]
    public string? CancellationDateMs { get; set; }

    [JsonPropertyName("original_transaction_id")]
    public string OriginalTransactionId { get; set; } = "";

    [JsonPropertyName("transaction_id")]
    public string TransactionId { get; set; } = "";

    [JsonPropertyName("product_id")]
    public string ProductId { get; set; } = "";

    [JsonPropertyName("purchase_date_ms")]
    public string PurchaseDateMs { get; set; } = "";

    [JsonPropertyName("expires_date_ms")]
    public string ExpiresDateMs { get; set; } = "";
}

/// <summary>
/// Of these fields, ProcessVerifiedReceiptAsync reads only AutoRenewStatus.
/// </summary>
public class PendingRenewalInfo
{
    [JsonPropertyName("expiration_intent")]
    public string? ExpirationIntent { get; set; }

    [JsonPropertyName("original_transaction_id")]
    public string OriginalTransactionId { get; set; } = "";

    [JsonPropertyName("product_id")]
    public string ProductId { get; set; } = "";

    [JsonPropertyName("auto_renew_status")]
    public string AutoRenewStatus { get; set; } = "";
}

/// <summary>
/// Receipt verification result
/// </summary>
public class ReceiptVerificationResult
{
    /// <summary>
    /// True only after Apple returned status 0 and ProcessVerifiedReceiptAsync finished without
    /// throwing.
    /// </summary>
    public bool Success { get; set; }
    public AppleReceiptResponse? AppleResponse { get; set; }
    /// <summary>
    /// Holds either a fixed user-facing message chosen per Apple status or the message of a caught
    /// exception.
    /// </summary>
    public string? Error { get; set; }
}
