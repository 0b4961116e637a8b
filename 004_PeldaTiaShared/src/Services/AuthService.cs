/*
 * Keeps the app's sign-in session with the API: it posts credentials, stores the access and
 * refresh tokens the server returns, renews the access token near expiry and revokes it on
 * sign-out. GetTokenAsync is the shared path: claim getters, settings changes and authorized
 * requests all go through it, so any of them may trigger a refresh. Account flags and profile
 * values are read from claims in the stored access token, not fetched, so they change only when a
 * new token is stored by sign-in, refresh or a settings update. Token changes notify the optional
 * auth state notifier, and badge awards from sign-in and contest entry go to OnBadgesEarned
 * subscribers.
 */
using PeldaTia.Shared.Models;
using PeldaTia.Shared.Models.Auth;
using PeldaTia.Shared.Models.Contest;
using PeldaTia.Shared.Models.Gamification;
using PeldaTia.Shared.Models.InAppEvents;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace PeldaTia.Shared.Services
{
    /// <summary>
    /// Authentication service that handles login, registration, token management, and session lifecycle.
    /// </summary>
    public class AuthService
    {
        // Logout state blocking - prevents repeated logout attempts after session expires
        private bool _isLogoutInProgress = false;

        /// <summary>
        /// True from the start of RevokeTokenAsync until the tokens are cleared; a successful
        /// sign-in also resets it to false, and only this class can set it.
        /// </summary>
        public bool IsLogoutInProgress
        {
            get => _isLogoutInProgress;
            private set => _isLogoutInProgress = value;
        }

        private readonly HttpClient _httpClient;
        private readonly ITokenStorage _tokenStorage;
        /// <summary>
        /// Used here only to read expiry and claims from a token string; storing and renewing
        /// tokens happen in this class.
        /// </summary>
        private readonly TokenManager _tokenManager;
        private readonly IDeviceInfoService _deviceInfoService;
        private readonly IApiUrlBuilder _apiUrlBuilder;
        private readonly string? _appType; // Client says who they are (iOS, Android, Web, MAUI)
        private readonly IAuthStateNotifier? _authStateNotifier;

        // Semaphore to prevent thundering herd on token refresh (multiple callers waiting)
        private readonly SemaphoreSlim _refreshSemaphore = new(1, 1);

        /// <summary>
        /// Event raised when authentication fails (tokens cannot be refreshed).
        /// </summary>
        public event Func<Task>? OnAuthenticationFailed;

        /// <summary>
        /// Event raised when badges are earned. UI can subscribe to show badge popups.
        /// </summary>
        public event Action<List<BadgeEarnedResult>>? OnBadgesEarned;

        public AuthService(
            HttpClient httpClient,
            ITokenStorage tokenStorage,
            TokenManager tokenManager,
            IApiUrlBuilder apiUrlBuilder,
            string? appType,
            IDeviceInfoService deviceInfoService,
            IAuthStateNotifier? authStateProvider = null)
        {
            _httpClient = httpClient;
            _tokenStorage = tokenStorage;
            _tokenManager = tokenManager;
            _apiUrlBuilder = apiUrlBuilder;
            _appType = appType;
            _deviceInfoService = deviceInfoService;
            _authStateNotifier = authStateProvider;
            // Added to the shared client's default headers once, so every request through this
            // HttpClient carries it, including sign-in requests sent before any token exists.
            _httpClient.DefaultRequestHeaders.Add("X-App-Type", _appType);
        }

        /// <summary>
        /// Gets the application type that was configured during initialization.
        /// </summary>
        public string? AppType => _appType;

        /// <summary>
        /// Sets the Authorization header for authenticated requests.
        /// </summary>
        private void SetAuthorizationHeader(string? token)
        {
            // Removing the header makes later requests through the shared client go out without
            // credentials.
            if (string.IsNullOrEmpty(token))
            {
                _httpClient.DefaultRequestHeaders.Authorization = null;
            }
            else
            {
                _httpClient.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
        }

        /// <summary>
        /// Signs in with username and password and stores the tokens.
        /// </summary>
        public async Task<(bool Success, string? Error)> LoginAsync(string username, string password)
        {
            // A missing app type is sent as an empty string; the device detail is awaited before
            // anything is posted.
            var request = new LoginRequest
            {
                Username = username,
                Password = password,
                AppType = _appType ?? string.Empty,
                DeviceDetail = await _deviceInfoService.GetDeviceDetailAsync()
            };
            return await SignInAsync(_apiUrlBuilder.AuthLogin(), request);
        }

        /// <summary>
        /// Signs in a domain (Windows) user; the server refuses an unknown domain key.
        /// </summary>
        public async Task<(bool Success, string? Error)> DomainLoginAsync(string email, string domainKey, string? username, string? accountEmail, string? displayName)
        {
            // An anonymous object is serialized by its property names, so the null optional values
            // are sent as JSON nulls.
            var request = new
            {
                Email = email,
                DomainKey = domainKey,
                Username = username,
                AccountEmail = accountEmail,
                DisplayName = displayName,
                AppType = _appType ?? string.Empty,
                DeviceDetail = await _deviceInfoService.GetDeviceDetailAsync()
            };
            return await SignInAsync(_apiUrlBuilder.AuthDomainLogin(), request);
        }

        /// <summary>
        /// A refused sign-in gives the server's message; null for a 401 without one.
        /// </summary>
        private async Task<(bool Success, string? Error)> SignInAsync(string url, object request)
        {
            // The Authorization header is not set here; later requests get it from
            // SendAuthorizedAsync, which reads the tokens stored below.
            using var response = await _httpClient.PostAsJsonAsync(url, request);
            if (!response.IsSuccessStatusCode)
            {
                return (false, await ReadErrorAsync(response));
            }
            // A success status with no body or an empty access token is treated as a failure with
            // no message, and nothing is stored.
            var login = await response.Content.ReadFromJsonAsync<LoginResponse>();
            if (login is null || string.IsNullOrEmpty(login.AccessToken))
            {
                return (false, null);
            }
            // Tokens are stored before the notifier runs so that listeners reading the session
            // already see the new tokens.
            await _tokenStorage.StoreTokensAsync(login);
            IsLogoutInProgress = false;
            await NotifyAuthStateAsync();
            if (login.NewBadges is { Count: > 0 })
            {
                // Badges are raised only after the notifier has finished.
                OnBadgesEarned?.Invoke(login.NewBadges);
            }
            return (true, null);
        }

        /// <summary>
        /// Prefers a "message" property and then "error", only when the body is a JSON object.
        /// Example: a body of {"error":"Locked"} gives "Locked"; a 403 with an HTML or empty body
        /// fails to parse and gives "Sign-in failed (403)."; a 401 without such a property gives
        /// null, so the caller shows its own text.
        /// </summary>
        private static async Task<string?> ReadErrorAsync(HttpResponseMessage response)
        {
            try
            {
                using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                if (json.RootElement.ValueKind == JsonValueKind.Object
                    && (json.RootElement.TryGetProperty("message", out var message) || json.RootElement.TryGetProperty("error", out message)))
                {
                    return message.GetString();
                }
            }
            catch (JsonException)
            {
            }
            return response.StatusCode == HttpStatusCode.Unauthorized ? null : $"Sign-in failed ({(int)response.StatusCode}).";
        }

        /// <summary>
        /// Signed in while an access token is stored that is still valid or can be refreshed.
        /// </summary>
        public async Task<bool> IsAuthenticatedAsync()
        {
            // No network call: an expired access token still counts as signed in when a refresh
            // token exists, without checking that the refresh would succeed.
            var accessToken = await _tokenStorage.GetAccessTokenAsync();
            if (string.IsNullOrEmpty(accessToken))
            {
                return false;
            }
            return !_tokenManager.IsExpired(accessToken)
                || !string.IsNullOrEmpty(await _tokenStorage.GetRefreshTokenAsync());
        }

        /// <summary>
        /// The stored access token, refreshed first when it expires within a minute; null when
        /// signed out or the refresh was refused.
        /// </summary>
        public async Task<string?> GetTokenAsync()
        {
            var accessToken = await _tokenStorage.GetAccessTokenAsync();
            if (string.IsNullOrEmpty(accessToken))
            {
                return null;
            }
            // A token within one minute of expiry is treated as expired, so a request sent with it
            // does not carry a token that lapses moments later.
            if (_tokenManager.IsExpired(accessToken, TimeSpan.FromMinutes(1)))
            {
                // A refused refresh clears storage, so the re-read below returns null; a network
                // failure instead throws out of this method.
                await RefreshTokenAsync();
                accessToken = await _tokenStorage.GetAccessTokenAsync();
            }
            return accessToken;
        }

        /// <summary>
        /// Like <see cref="GetTokenAsync"/>, but a failed refresh gives null instead of an exception.
        /// </summary>
        public async Task<string?> TryGetAccessTokenAsync()
        {
            // Only HttpRequestException is caught; other exceptions, such as a
            // TaskCanceledException from a timeout, still reach the caller.
            try
            {
                return await GetTokenAsync();
            }
            catch (HttpRequestException)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets a new access token (with fresh claims) for the stored refresh token. One refresh
        /// runs at a time; a caller that waited while another refresh replaced the token uses
        /// that one, unless <paramref name="forceRefresh"/>. A refused refresh clears the tokens
        /// and raises <see cref="OnAuthenticationFailed"/>.
        /// </summary>
        public async Task RefreshTokenAsync(bool forceRefresh = false)
        {
            // Read before waiting, so a different token afterwards shows that another caller
            // refreshed in the meantime. Example: callers A and B both hold expired T1; A
            // refreshes to T2; B then finds T2, which differs and is valid, and returns without a
            // second request.
            var tokenBefore = await _tokenStorage.GetAccessTokenAsync();
            var refused = false;
            await _refreshSemaphore.WaitAsync();
            try
            {
                var current = await _tokenStorage.GetAccessTokenAsync();
                if (!forceRefresh && current != tokenBefore && !_tokenManager.IsExpired(current))
                {
                    // Leaving here skips the notifier and the failure event; the finally block
                    // still releases the semaphore.
                    return;
                }
                // A missing refresh token counts as a refusal, so the session is cleared without a
                // request.
                var refreshToken = await _tokenStorage.GetRefreshTokenAsync();
                if (string.IsNullOrEmpty(refreshToken))
                {
                    refused = true;
                }
                else
                {
                    // Only the new access token is stored; the stored refresh token stays the
                    // same. A network exception escapes after the semaphore is released, leaving
                    // the tokens in place.
                    using var response = await _httpClient.PostAsJsonAsync(_apiUrlBuilder.AuthRefresh(), new { RefreshToken = refreshToken });
                    var refreshed = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<LoginResponse>() : null;
                    if (string.IsNullOrEmpty(refreshed?.AccessToken))
                    {
                        refused = true;
                    }
                    else
                    {
                        await _tokenStorage.UpdateAccessTokenAsync(refreshed.AccessToken);
                    }
                }
                if (refused)
                {
                    // Cleared while the semaphore is still held, so a waiting caller then finds no
                    // token instead of starting another request.
                    await _tokenStorage.ClearTokensAsync();
                    SetAuthorizationHeader(null);
                }
            }
            finally
            {
                _refreshSemaphore.Release();
            }
            // Runs after the release because SemaphoreSlim is not reentrant: a handler that calls
            // GetTokenAsync or RefreshTokenAsync would otherwise wait on this call's own lock.
            await NotifyAuthStateAsync();
            if (refused && OnAuthenticationFailed is not null)
            {
                await OnAuthenticationFailed.Invoke();
            }
        }

        /// <summary>
        /// Signs out: asks the server to revoke the refresh token, then clears the stored tokens
        /// whatever it answered. True when the server revoked it.
        /// </summary>
        public async Task<bool> RevokeTokenAsync()
        {
            // Set before the network call so it holds for the whole sign-out.
            IsLogoutInProgress = true;
            var revoked = false;
            // Read before anything is cleared; with no refresh token nothing is sent and the
            // result is false.
            var refreshToken = await _tokenStorage.GetRefreshTokenAsync();
            try
            {
                if (!string.IsNullOrEmpty(refreshToken))
                {
                    using var response = await _httpClient.PostAsJsonAsync(_apiUrlBuilder.AuthRevoke(), new { RefreshToken = refreshToken });
                    revoked = response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Network errors and timeouts only go to debug output, so sign-out still finishes
                // offline.
                System.Diagnostics.Debug.WriteLine($"[AuthService] Revoke failed: {ex.Message}");
            }
            // Cleared whatever the server answered, so the device is signed out even when
            // revocation failed.
            await _tokenStorage.ClearTokensAsync();
            SetAuthorizationHeader(null);
            await NotifyAuthStateAsync();
            IsLogoutInProgress = false;
            return revoked;
        }

        /// <summary>
        /// Without a notifier, state changes are not announced to anyone.
        /// </summary>
        private async Task NotifyAuthStateAsync()
        {
            if (_authStateNotifier is not null)
            {
                await _authStateNotifier.NotifyAuthenticationStateChangedAsync();
            }
        }

        /// <summary>
        /// Goes through GetTokenAsync, so reading a claim may refresh the token first and can throw
        /// on a network failure; when signed out the token passed on is null.
        /// </summary>
        private async Task<string?> GetClaimAsync(string type) =>
            _tokenManager.GetClaim(await GetTokenAsync(), type);

        /// <summary>
        /// True only when the claim parses as a boolean true, case-insensitively; a missing claim,
        /// "1" or "yes" gives false.
        /// </summary>
        private async Task<bool> GetFlagAsync(string type) =>
            bool.TryParse(await GetClaimAsync(type), out var value) && value;

        /// <summary>
        /// Each flag reflects the token as last issued; a server-side change shows only after the
        /// token is replaced.
        /// </summary>
        public Task<bool> IsActiveMemberAsync() => GetFlagAsync(AuthClaimTypes.IsMember);
        /// <summary>The web (Shopify) subscription.</summary>
        public Task<bool> HasActiveSubscriptionAsync() => GetFlagAsync(AuthClaimTypes.HasSubscription);
        public Task<bool> HasActiveAppleSubscriptionAsync() => GetFlagAsync(AuthClaimTypes.HasAppleSubscription);
        public Task<bool> HasActiveInAppEventGrantAsync() => GetFlagAsync(AuthClaimTypes.HasInAppEventGrant);
        public Task<bool> HasInAppEventResourceAccessAsync() => GetFlagAsync(AuthClaimTypes.HasInAppEventResourceAccess);
        public Task<bool> HasAcceptedRequiredAgreementsAsync() => GetFlagAsync(AuthClaimTypes.AcceptedRequiredAgreements);
        public Task<bool> IsGroupLicenseAdminAsync() => GetFlagAsync(AuthClaimTypes.GroupLicenseAdmin);
        public Task<bool> IsGamificationEnabledAsync() => GetFlagAsync(AuthClaimTypes.GamificationEnabled);
        public Task<bool> IsPersonaPromptingEnabledAsync() => GetFlagAsync(AuthClaimTypes.PersonaPromptingEnabled);

        /// <summary>
        /// Falls back to the stored user id when the token lacks the claim or no token is stored.
        /// </summary>
        public async Task<string?> GetUserIdAsync() =>
            await GetClaimAsync(AuthClaimTypes.UserId) ?? await _tokenStorage.GetUserIdAsync();
        public Task<string?> GetFirstNameAsync() => GetClaimAsync(AuthClaimTypes.FirstName);
        public Task<string?> GetInstitutionalAccessOrgAsync() => GetClaimAsync(AuthClaimTypes.InstitutionalAccessOrg);
        public Task<string?> GetPersonaAsync() => GetClaimAsync(AuthClaimTypes.Persona);

        /// <summary>Null when the token carries no limit.</summary>
        public async Task<int?> GetRemainingMessagesAsync() =>
            int.TryParse(await GetClaimAsync(AuthClaimTypes.RemainingMessages), out var remaining) ? remaining : null;

        public Task<bool> HasUnreadAnnouncementsAsync() => GetFlagAsync(AuthClaimTypes.UnreadAnnouncements);

        /// <summary>
        /// The web page where the subscription is bought and managed, on the API's host.
        /// </summary>
        public Task<string> GetManageSubscriptionUrlAsync() =>
            Task.FromResult(new Uri(_httpClient.BaseAddress!, "account/subscription").ToString());

        /// <summary>
        /// The server answers with a new access token carrying the changed claim; storing it is
        /// what makes IsGamificationEnabledAsync report the new value. A refused call returns false
        /// and keeps the old token.
        /// </summary>
        public async Task<bool> SetGamificationEnabledAsync(bool enabled)
        {
            var result = await SendAuthorizedAsync<UpdateGamificationEnabledResponse>(HttpMethod.Put, _apiUrlBuilder.GamificationEnabledSetting(), new { Enabled = enabled });
            return await StoreNewAccessTokenAsync(result?.AccessToken);
        }

        public async Task<bool> SetPersonaPromptingEnabledAsync(bool enabled)
        {
            // Same flow as the gamification setting, for the persona-prompting claim.
            var result = await SendAuthorizedAsync<UpdatePersonaPromptingEnabledResponse>(HttpMethod.Put, _apiUrlBuilder.PersonaPromptingEnabledSetting(), new { Enabled = enabled });
            return await StoreNewAccessTokenAsync(result?.AccessToken);
        }

        /// <summary>
        /// Replaces only the access token, keeping the refresh token, and notifies so listeners
        /// re-read the claims.
        /// </summary>
        private async Task<bool> StoreNewAccessTokenAsync(string? accessToken)
        {
            if (string.IsNullOrEmpty(accessToken))
            {
                return false;
            }
            await _tokenStorage.UpdateAccessTokenAsync(accessToken);
            await NotifyAuthStateAsync();
            return true;
        }

        /// <summary>
        /// Null when the server answers with a non-success status.
        /// </summary>
        public Task<List<VisibleInAppEvent>?> GetVisibleInAppEventsAsync() =>
            SendAuthorizedAsync<List<VisibleInAppEvent>>(HttpMethod.Get, _apiUrlBuilder.InAppEventsVisible());

        public Task<InAppEventContentDTO?> GetInAppEventContentAsync(string eventKey, string? locale) =>
            SendAuthorizedAsync<InAppEventContentDTO>(HttpMethod.Get, _apiUrlBuilder.InAppEventContent(eventKey, locale));

        public Task<ContestStatusDTO?> GetContestStatusAsync(string contestKey) =>
            SendAuthorizedAsync<ContestStatusDTO>(HttpMethod.Get, _apiUrlBuilder.ContestStatus(contestKey));

        public async Task<ContestEntryResultDTO?> EnterContestAsync(string contestKey)
        {
            // The app type goes in the request body as well as the header.
            var result = await SendAuthorizedAsync<ContestEntryResultDTO>(HttpMethod.Post, _apiUrlBuilder.ContestEnter(contestKey), new ContestEnterRequest { AppType = _appType ?? string.Empty });
            if (result?.NewBadges is { Count: > 0 })
            {
                OnBadgesEarned?.Invoke(result.NewBadges);
            }
            return result;
        }

        /// <summary>
        /// Sends with the current access token (when signed in); null when the server refuses.
        /// </summary>
        private async Task<T?> SendAuthorizedAsync<T>(HttpMethod method, string url, object? body = null) where T : class
        {
            // Set on the shared client's default headers, not on this request, so it also applies
            // to other requests through the same client until changed; when signed out the header
            // is removed and the request goes out anonymously.
            SetAuthorizationHeader(await GetTokenAsync());
            using var request = new HttpRequestMessage(method, url);
            if (body is not null)
            {
                request.Content = JsonContent.Create(body);
            }
            using var response = await _httpClient.SendAsync(request);
            // A non-success status gives null; a success response whose body is not valid JSON for
            // T throws.
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<T>() : null;
        }

        // Private response classes for settings updates
        private class UpdateGamificationEnabledResponse
        {
            /// <summary>
            /// Defaults to empty, so a response without the property counts as failure in
            /// StoreNewAccessTokenAsync.
            /// </summary>
            public string AccessToken { get; set; } = string.Empty;
        }

        private class UpdatePersonaPromptingEnabledResponse
        {
            /// <summary>
            /// Same empty default and failure handling as the gamification response.
            /// </summary>
            public string AccessToken { get; set; } = string.Empty;
        }
    }
}
