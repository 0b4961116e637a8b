// Stands in for the App Store's verifyReceipt endpoints (production and sandbox), which cannot be
// reached from here. Purchases live in memory. A receipt nobody registered is answered as a valid
// receipt that holds no purchase: not subscribed. Only a test's own call to POST /testing/purchases
// adds a purchase to a receipt.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace PeldaTia.AppleReceiptStandIn;

public record PurchaseRequest(string ReceiptData, string ProductId, DateTime ExpiresUtc, string Environment = "Production", bool AutoRenew = true);

public static class ReceiptStandIn
{
    private record Purchase(string TransactionId, string ProductId, long PurchaseMs, long ExpiresMs, string Environment, bool AutoRenew);

    /// <summary>
    /// Builds the endpoint; --urls says where it listens. When Apple:SharedSecret is set, a request
    /// with another password gets status 21004, as the store answers.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var receipts = new ConcurrentDictionary<string, List<Purchase>>();
        long lastTransactionId = 100000;

        app.MapPost("/verifyReceipt", (JsonObject body) => Verify(body, "Production"));
        app.MapPost("/sandbox/verifyReceipt", (JsonObject body) => Verify(body, "Sandbox"));
        app.MapPost("/testing/purchases", (PurchaseRequest p) =>
        {
            var list = receipts.GetOrAdd(p.ReceiptData, _ => []);
            var purchase = new Purchase(Interlocked.Increment(ref lastTransactionId).ToString(), p.ProductId,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), new DateTimeOffset(p.ExpiresUtc, TimeSpan.Zero).ToUnixTimeMilliseconds(), p.Environment, p.AutoRenew);
            lock (list) list.Add(purchase);
            return Results.Ok(new { originalTransactionId = list[0].TransactionId, transactionId = purchase.TransactionId });
        });
        return app;

        IResult Verify(JsonObject body, string environment)
        {
            var receipt = (string?)body["receipt-data"];
            try { if (receipt is null || Convert.FromBase64String(receipt).Length == 0) return Status(21002); }
            catch (FormatException) { return Status(21002); }
            var secret = app.Configuration["Apple:SharedSecret"];
            if (!string.IsNullOrEmpty(secret) && (string?)body["password"] != secret) return Status(21004);

            Purchase[] purchases;
            var list = receipts.GetValueOrDefault(receipt) ?? [];
            lock (list) purchases = [.. list];
            if (purchases.Length > 0 && purchases[0].Environment != environment)
                return Status(environment == "Production" ? 21007 : 21008);

            var original = purchases.FirstOrDefault()?.TransactionId;
            var transactions = purchases.Select(p => new
            {
                original_transaction_id = original,
                transaction_id = p.TransactionId,
                product_id = p.ProductId,
                purchase_date_ms = p.PurchaseMs.ToString(),
                expires_date_ms = p.ExpiresMs.ToString()
            }).ToList();
            var latest = purchases.LastOrDefault();
            return Results.Json(new
            {
                status = 0,
                environment,
                receipt = new { in_app = transactions },
                latest_receipt_info = transactions.Count == 0 ? null : (body["exclude-old-transactions"]?.GetValue<bool>() == true ? transactions[^1..] : transactions),
                pending_renewal_info = latest is null ? [] : new[] { new { original_transaction_id = original, product_id = latest.ProductId, auto_renew_status = latest.AutoRenew ? "1" : "0" } }
            });
        }

        static IResult Status(int status) => Results.Json(new { status });
    }
}
