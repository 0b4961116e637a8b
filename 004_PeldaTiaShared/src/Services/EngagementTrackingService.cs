/*
 * Posts engagement events to the API, adds a bearer token to outgoing HTTP requests, and reads
 * claims and expiry from a JWT without checking its signature. TrackAsync turns metadata into JSON
 * and hands off to TrackRawAsync, which sends a one-event batch and swallows network failures. The
 * handler asks AuthService on every request, while TokenManager only parses strings and makes no
 * calls. The other classes are plain data holders for push payloads, download progress and update
 * checks.
 */
using PeldaTia.Shared.Models.Engagement;
using System.Net.Http.Json;
using System.Text.Json;

namespace PeldaTia.Shared.Services
{
    public class EngagementTrackingService : IEngagementTrackingService
    {
        private readonly HttpClient _httpClient;
        private readonly IApiUrlBuilder _apiUrlBuilder;

        public EngagementTrackingService(HttpClient httpClient, IApiUrlBuilder apiUrlBuilder)
        {
            _httpClient = httpClient;
            _apiUrlBuilder = apiUrlBuilder;
        }

        /// <summary>
        /// Metadata is serialized with default System.Text.Json options, so property names keep
        /// their C# casing; null metadata passes on as null and is later sent as "{}".
        /// </summary>
        public Task TrackAsync(string eventType, int? messageId = null, string? targetKey = null, object? metadata = null) =>
            TrackRawAsync(eventType, messageId, targetKey, metadata is null ? null : JsonSerializer.Serialize(metadata));

        /// <summary>
        /// Posts one event through the authenticated client; a failure is logged and dropped, as
        /// callers do not wait for tracking.
        /// </summary>
        public async Task TrackRawAsync(string eventType, int? messageId = null, string? targetKey = null, string? payloadJson = null)
        {
            // The request holds a list, but each call sends exactly one event; a null targetKey
            // goes out as an empty string.
            var request = new TrackEngagementRequest
            {
                Events =
                [
                    new EngagementEventDto
                    {
                        EventType = eventType,
                        MessageId = messageId,
                        TargetKey = targetKey ?? string.Empty,
                        PayloadJson = payloadJson ?? "{}"
                    }
                ]
            };
            try
            {
                // A 4xx or 5xx answer does not throw here; its status is only logged and the
                // unread response is disposed at once.
                using var response = await _httpClient.PostAsJsonAsync(_apiUrlBuilder.EngagementTrack(), request);
                System.Diagnostics.Debug.WriteLine($"[Engagement] {eventType}: {(int)response.StatusCode}");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Only network failures and cancellations or timeouts are caught; any other
                // exception still reaches the caller.
                System.Diagnostics.Debug.WriteLine($"[Engagement] {eventType} not sent: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Fields of a push notification; the strings have no initializer, so unset ones are null.
    /// </summary>
    public class PushNotificationPayload
    {
        public string Title { get; set; }
        public string Body { get; set; }
        public string Type { get; set; }
        public string DeepLink { get; set; }
        public string BadgeKey { get; set; }
        public int? ResourceId { get; set; }
        public System.Collections.Generic.IDictionary<string, string> Data { get; set; }
    }

    /// <summary>
    /// TotalBytes may be null, so a percentage cannot always be worked out from the byte counts.
    /// </summary>
    public class DownloadProgress
    {
        public DownloadState State { get; set; }
        public int PercentComplete { get; set; }
        public long BytesDownloaded { get; set; }
        public long? TotalBytes { get; set; }
        public string ErrorMessage { get; set; }
        public string FilePath { get; set; }
    }

    public class UpdateCheckResult
    {
        public bool UpdateAvailable { get; set; }
        public string LatestVersion { get; set; }
        public string CurrentVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string ReleaseNotes { get; set; }
        public bool IsMandatory { get; set; }
        public string MinSupportedVersion { get; set; }
    }

    /// <summary>
    /// Sits in an HttpClient pipeline and adds an Authorization Bearer header only when AuthService
    /// reports a signed-in user with a non-empty token.
    /// </summary>
    public class JwtAuthorizationHandler : DelegatingHandler
    {
        private readonly AuthService _authService;

        public JwtAuthorizationHandler(AuthService authService)
        {
            _authService = authService;
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, 
            CancellationToken cancellationToken)
        {
            var isAuthenticated = await _authService.IsAuthenticatedAsync();
            if (isAuthenticated)
            {
                System.Diagnostics.Debug.WriteLine("[JwtAuthHandler] User is authenticated");
                var token = await _authService.GetTokenAsync();
                if (!string.IsNullOrEmpty(token))
                {
                    System.Diagnostics.Debug.WriteLine($"[JwtAuthHandler] Adding JWT token ({token.Length} chars) to {request.RequestUri}");
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"[JwtAuthHandler] Token is null or empty for {request.RequestUri}");
                }
            }
            else
            {
                System.Diagnostics.Debug.WriteLine($"[JwtAuthHandler] User NOT authenticated for {request.RequestUri}");
            }
            // The request is passed on in every case, so an unauthenticated call still goes out
            // without a header.
            return await base.SendAsync(request, cancellationToken);
        }
    }


    /// <summary>
    /// Reads the claims and expiry of a JWT. Only the payload is read: the client cannot check the
    /// signature, the server does.
    /// </summary>
    public class TokenManager
    {
        /// <summary>
        /// The payload's claims (an array gives one claim per item; numbers and booleans as their
        /// JSON text), or an empty list when the token is not a readable JWT.
        /// </summary>
        public IReadOnlyList<System.Security.Claims.Claim> ReadClaims(string? token)
        {
            var claims = new List<System.Security.Claims.Claim>();
            var parts = token?.Split('.');
            // A JWT has exactly three dot-separated parts; a null token or any other count, such
            // as a five-part encrypted token, gives an empty list.
            if (parts is not { Length: 3 })
            {
                return claims;
            }
            try
            {
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                // base64url drops the '=' padding, so it is added back up to a multiple of four:
                // 10 characters get (4 - 10 % 4) % 4 = 2, and 12 get 0.
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                using var json = JsonDocument.Parse(Convert.FromBase64String(payload));
                foreach (var property in json.RootElement.EnumerateObject())
                {
                    // An array claim like "aud": ["a","b"] becomes two claims named aud; any other
                    // value becomes one.
                    var values = property.Value.ValueKind == JsonValueKind.Array
                        ? property.Value.EnumerateArray().ToList()
                        : [property.Value];
                    // Strings are unquoted; numbers, booleans and objects keep their raw JSON
                    // text, and a JSON null becomes the text null.
                    claims.AddRange(values.Select(v => new System.Security.Claims.Claim(property.Name,
                        v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText())));
                }
            }
            catch (Exception ex) when (ex is FormatException or JsonException)
            {
                // Drops claims added before the failure, so a bad token yields nothing rather than
                // part of its claims.
                claims.Clear();
            }
            return claims;
        }

        /// <summary>
        /// Gives the first claim of that type, or null; each call parses the token again. IsExpired
        /// relies on it: exp 1700000000 comes back as "1700000000", which long.TryParse reads as
        /// Unix seconds, while a fractional or missing exp fails to parse and counts as expired.
        /// </summary>
        public string? GetClaim(string? token, string type) =>
            ReadClaims(token).FirstOrDefault(c => c.Type == type)?.Value;

        /// <summary>
        /// True when the token is unreadable, has no "exp", or expires within <paramref name="margin"/>.
        /// </summary>
        public bool IsExpired(string? token, TimeSpan margin = default) =>
            !long.TryParse(GetClaim(token, "exp"), out var exp)
            || DateTimeOffset.FromUnixTimeSeconds(exp) <= DateTimeOffset.UtcNow + margin;
    }
}
