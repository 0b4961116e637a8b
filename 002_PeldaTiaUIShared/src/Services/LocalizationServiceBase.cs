using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace PeldaTia.UI.Shared.Services
{
    /// <summary>
    /// Base class for platform-specific localization implementations.
    /// Requires <see cref="IAppStorage"/> for culture persistence.
    /// Supports 9 languages with RTL detection for Arabic.
    /// </summary>
    public abstract class LocalizationServiceBase : ILocalizationService
    {
        protected readonly IAppStorage _storage;
        protected const string StorageKey = "PeldaTia_UILanguage";

        protected LocalizationServiceBase(IAppStorage storage)
        {
            _storage = storage;
        }

        public event Action? OnCultureChanged;

        public string CurrentCulture { get; private set; } = "en";

        /// <summary>
        /// Unknown codes count as left-to-right; among the built-in cultures only "ar" is RTL.
        /// </summary>
        public bool IsRightToLeft =>
            Cultures.FirstOrDefault(c => c.Code == CurrentCulture)?.IsRtl ?? false;

        public IReadOnlyList<SupportedCulture> SupportedCultures => Cultures;

        /// <summary>
        /// Returns the device's current locale code (e.g., "en-US", "fr-FR").
        /// Subclasses implement this per-platform.
        /// </summary>
        public abstract Task<string> GetDeviceLocaleAsync();

        /// <summary>
        /// Initializes the culture from storage or device locale fallback.
        /// Device locale detection with persistence.
        /// </summary>
        public async Task InitializeAsync()
        {
            // Try to load from storage first
            var stored = await _storage.GetItemAsync(StorageKey);
            // A stored code is used only if it exactly matches a supported code; anything else
            // falls through to device detection.
            if (!string.IsNullOrEmpty(stored) && Cultures.Any(c => c.Code == stored))
            {
                CurrentCulture = stored;
            }
            else
            {
                // Fall back to device locale
                var deviceLocale = await GetDeviceLocaleAsync();
                // Prefix match, so "fr-FR" maps to "fr"; the first match in list order wins, and
                // an unmatched locale falls back to "en".
                var matched = Cultures.FirstOrDefault(c =>
                    deviceLocale.StartsWith(c.Code, StringComparison.OrdinalIgnoreCase));
                CurrentCulture = matched?.Code ?? "en";
            }

            ApplyCulture(CurrentCulture);
        }

        /// <summary>
        /// Changes the current culture and raises the OnCultureChanged event.
        /// Culture changes take effect immediately.
        /// </summary>
        public virtual async Task SetCultureAsync(string cultureCode)
        {
            // Matching here is case-sensitive, unlike ApplyServerPreferenceAsync, so "FR" is
            // rejected.
            if (!Cultures.Any(c => c.Code == cultureCode))
                throw new ArgumentException($"Unsupported culture: {cultureCode}", nameof(cultureCode));

            // The culture is stored before it is applied and before the event fires, so
            // subscribers see the persisted value.
            CurrentCulture = cultureCode;
            await _storage.SetItemAsync(StorageKey, cultureCode);
            ApplyCulture(cultureCode);
            OnCultureChanged?.Invoke();
        }

        /// <summary>
        /// Platform-specific culture application. Override to set .NET culture.
        /// </summary>
        protected virtual void ApplyCulture(string cultureCode)
        {
            var culture = new CultureInfo(cultureCode);
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }

        /// <summary>
        /// Cross-device language sync: apply server-stored language preference
        /// when user logs in on a new device.
        /// Returns true if the preference was applied, false if already using it.
        /// </summary>
        public async Task<bool> ApplyServerPreferenceAsync(string serverLanguage)
        {
            // "auto" or empty leaves the device-detected culture in place.
            if (string.IsNullOrEmpty(serverLanguage) || serverLanguage.Equals("auto", StringComparison.OrdinalIgnoreCase))
                return false; // Device detection handles this

            // If already using the server preference, no change needed
            if (CurrentCulture.Equals(serverLanguage, StringComparison.OrdinalIgnoreCase))
                return false;

            // Validate that the server language is supported locally
            var supported = Cultures.FirstOrDefault(c => c.Code.Equals(serverLanguage, StringComparison.OrdinalIgnoreCase));
            if (supported == null)
                return false;

            // The supported code is applied, so a server value in another case, like "FR", sets "fr".
            await SetCultureAsync(supported.Code);
            return true; // Language changed
        }
        /// <summary>
        /// The order matters for the device-locale prefix match in InitializeAsync.
        /// </summary>
        public static readonly IReadOnlyList<SupportedCulture> Cultures =
        [
            new("en", "English", "English", false),
            new("es", "Español", "Spanish", false),
            new("fr", "Français", "French", false),
            new("de", "Deutsch", "German", false),
            new("pt", "Português", "Portuguese", false),
            new("it", "Italiano", "Italian", false),
            new("zh", "中文", "Chinese (Mandarin)", false),
            new("ja", "日本語", "Japanese", false),
            new("ar", "العربية", "Arabic", true),
        ];
    }
}
