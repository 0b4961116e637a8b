using BELDATIX.Shared.Models.Auth;
using PeldaTia.Shared.Interfaces;
using PeldaTia.Shared.Models;
using PeldaTia.Shared.Models.Auth;
using PeldaTia.Shared.Models.Contest;
using PeldaTia.Shared.Models.Events;
using PeldaTia.Shared.Models.Exceptions;
using PeldaTia.Shared.Models.Gamification;
using PeldaTia.Shared.Models.InAppEvents;
using PeldaTia.Shared.Models.Storage;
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
        /// Readable by callers so they can skip starting another logout while one is running; only
        /// this class can change it.
        /// </summary>
        public bool IsLogoutInProgress
        {
            get => _isLogoutInProgress;
            private set => _isLogoutInProgress = value;
        }

        private readonly HttpClient _httpClient;
        private readonly ITokenStorage _tokenStorage;
        private readonly TokenManager _tokenManager;
        private readonly IDeviceInfoService _deviceInfoService;
        private readonly IApiUrlBuilder _apiUrlBuilder;
        /// <summary>
        /// May be null; it is still passed to the header as given.
        /// </summary>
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
            // The app type header is added once, for the life of this HttpClient; constructing a
            // second AuthService over the same client appends another value to the header.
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
            // A null or empty token clears the header instead of sending "Bearer " with no value,
            // so later requests go out unauthenticated.
            if (string.IsNullOrEmpty(token))
            {
                _httpClient.DefaultRequestHeaders.Authorization = null;
            }
            else
            {
                // The header is set on the shared client's defaults, so it applies to every later
                // request made through this HttpClient, not only the next one.
                _httpClient.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
        }

        // Private response classes for settings updates
        private class UpdateGamificationEnabledResponse
        {
            /// <summary>
            /// Changing this setting answers with a new access token, which callers are expected to
            /// store in place of the old one.
            /// </summary>
            public string AccessToken { get; set; } = string.Empty;
        }

        private class UpdatePersonaPromptingEnabledResponse
        {
            public string AccessToken { get; set; } = string.Empty;
        }
    }
}
