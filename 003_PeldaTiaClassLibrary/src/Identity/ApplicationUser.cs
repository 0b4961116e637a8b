using Microsoft.AspNetCore.Identity;

namespace PeldaTia.ClassLibrary.Identity
{
    /// <summary>
    /// Profile and sync fields stored on the AspNetUsers row next to the Identity columns.
    /// </summary>
    public class ApplicationUser : IdentityUser
    {
        /// <summary>
        /// Nullable, so rows created without a match in the external system stay valid.
        /// </summary>
        public string? ExternalUserId { get; set; }
        public string? FullName { get; set; }

        /// <summary>
        /// Independent name-part fields.
        /// </summary>
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Prefix { get; set; }

        /// <summary>
        /// Stored flags; nothing in this model keeps them in step with the subscription or seat
        /// tables.
        /// </summary>
        public bool HasActiveSubscription { get; set; }
        public bool IsActiveMember { get; set; }
        public long? SubscriptionId { get; set; }
        /// <summary>
        /// Non-nullable, so a user who never logged in holds DateTime.MinValue unless a value is
        /// set.
        /// </summary>
        public DateTime LastLoginDate { get; set; }

        // Additional sync fields
        public string? ProfessionalCategories { get; set; }
        public string? MemberType { get; set; }
        public string? Country { get; set; }
        public string? StateProvince { get; set; }
        public string? Gender { get; set; }
        public DateTime? BirthDate { get; set; }
        public string? MemberCategory { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime? PeldaTiaCancelledDate { get; set; }

        /// <summary>
        /// User's preferred app language (ISO 639-1 code like "en", "es", "fr", "de", "pt-BR").
        /// </summary>
        public string? PreferredLanguage { get; set; }

        /// <summary>
        /// User's preferred chat language.
        /// </summary>
        public string? PreferredChatLanguage { get; set; }

        /// <summary>
        /// Opt-in to in-app game events. Defaults to on.
        /// </summary>
        public bool GamificationEnabled { get; set; } = true;

        /// <summary>
        /// Opt-in to rotating chat personas. Defaults to on.
        /// </summary>
        public bool PersonaPromptingEnabled { get; set; } = true;

        /// <summary>
        /// Preferred output format for AI responses.
        /// </summary>
        public string? PreferredOutputFormat { get; set; }

        /// <summary>
        /// Custom output-format instruction saved by the user.
        /// </summary>
        public string? CustomOutputFormatInstruction { get; set; }
    }
}
