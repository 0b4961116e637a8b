using PeldaTia.Shared.Interfaces;
using PeldaTia.Shared.Models.Configuration;
using Microsoft.Extensions.Options;

namespace PeldaTia.Shared.Services
{
    /// <summary>
    /// Provides methods to construct API URLs based on configuration settings.
    /// </summary>
    public class ApiUrlBuilder : IApiUrlBuilder
    {
        private readonly string _apiVersion;

        public ApiUrlBuilder(IOptions<ApiConfiguration> options)
        {
            // Normalize configured API version (e.g., "1.0" -> "v1.0", "v1.0" -> "v1.0").
            var apiVersion = options.Value.ApiVersion.Trim();
            // The check ignores case, so "V2" is kept as "V2" and not made "vV2"; only a missing
            // prefix gets "v" added.
            if (!apiVersion.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                _apiVersion = $"v{apiVersion}";
            }
            else
            {
                _apiVersion = apiVersion;
            }
        }

        /// <summary>
        /// Example: configured " 1.0 " gives "api/v1.0", with no leading or trailing slash.
        /// </summary>
        public string ApiBasePath => $"api/{_apiVersion}";
    }
}
