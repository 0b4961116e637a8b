namespace PeldaTia.Shared.Models.Auth
{
    /// <summary>
    /// Sign-in payload. Every string defaults to empty and DeviceDetail to a new instance, so a
    /// fresh request never carries null members.
    /// </summary>
    public class LoginRequest
    {
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        /// <summary>
        /// Takes the place of the obsolete DeviceIdentifier; set this rather than that property.
        /// </summary>
        public string AppType { get; set; } = string.Empty;
        public DeviceDetail DeviceDetail { get; set; } = new DeviceDetail();

        /// <summary>
        /// Gets or sets the device identifier.
        /// </summary>
        /// <remarks>
        /// This property is deprecated. New code should use <see cref="AppType"/>;
        /// this property will be removed in a future version.
        /// </remarks>
        [Obsolete("This property is deprecated and will be removed in future versions. Use AppType instead.")]
        public string DeviceIdentifier { get; set; } = string.Empty;
    }
}
