/*
 * Login result: the user identifier, the access and refresh tokens, and any newly earned badges, a
 * list that may be null.
 */
using PeldaTia.Shared.Models.Gamification;

namespace PeldaTia.Shared.Models.Auth
{
    public class LoginResponse
    {
        public string UserId { get; set; } = string.Empty;
        public string AccessToken { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
        public List<BadgeEarnedResult>? NewBadges { get; set; }
    }
}
