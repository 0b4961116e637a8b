// Stand-in for the product's backend API (not in the files): issues the JWTs the client reads.
using System.Security.Cryptography;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using PeldaTia.Shared.Models.Auth;

namespace PeldaTia.Stubs.ApiServer;

/// <summary>
/// HS256 access tokens carrying the user's access answers as claims (names in
/// <see cref="AuthClaimTypes"/>), and opaque refresh tokens kept in <see cref="StandInState"/>.
/// Call inside <c>lock (state)</c>.
/// </summary>
public class TokenIssuer
{
    private readonly StandInOptions _options;
    private readonly StandInState _state;

    public TokenIssuer(StandInOptions options, StandInState state)
    {
        _options = options;
        _state = state;
        SigningKey = new SymmetricSecurityKey(string.IsNullOrEmpty(options.SigningKey)
            ? RandomNumberGenerator.GetBytes(32)
            : System.Text.Encoding.UTF8.GetBytes(options.SigningKey.PadRight(32, '.')));
    }

    public SymmetricSecurityKey SigningKey { get; }

    public string CreateAccessToken(StandInUser user)
    {
        var license = _state.LicenseOf(user);
        var claims = new Dictionary<string, object>
        {
            [AuthClaimTypes.UserId] = user.Id,
            [AuthClaimTypes.Username] = user.Username,
            [AuthClaimTypes.Email] = user.Email,
            [JwtRegisteredClaimNames.Jti] = Guid.NewGuid().ToString("N"),
            [AuthClaimTypes.IsMember] = user.IsMember || license is not null,
            [AuthClaimTypes.HasSubscription] = user.HasSubscription,
            [AuthClaimTypes.HasAppleSubscription] = user.HasAppleSubscription,
            [AuthClaimTypes.HasInAppEventGrant] = _state.EventGrantInForce(user),
            [AuthClaimTypes.HasInAppEventResourceAccess] = user.HasInAppEventResourceAccess,
            [AuthClaimTypes.AcceptedRequiredAgreements] = user.AcceptedRequiredAgreements,
            [AuthClaimTypes.GroupLicenseAdmin] = user.GroupLicenseAdmin || _state.GroupLicenses.Any(l => l.AdminUserId == user.Id),
            [AuthClaimTypes.GamificationEnabled] = user.GamificationEnabled,
            [AuthClaimTypes.PersonaPromptingEnabled] = user.PersonaPromptingEnabled,
            [AuthClaimTypes.UnreadAnnouncements] = user.UnreadAnnouncements
        };
        AddIfSet(claims, AuthClaimTypes.FirstName, user.FirstName);
        AddIfSet(claims, AuthClaimTypes.Persona, user.Persona);
        AddIfSet(claims, AuthClaimTypes.InstitutionalAccessOrg, license?.OrganizationName);
        if (user.RemainingMessages is int remaining)
        {
            claims[AuthClaimTypes.RemainingMessages] = remaining;
        }

        var now = DateTime.UtcNow;
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Claims = claims,
            IssuedAt = now,
            NotBefore = now,
            Expires = now + _options.AccessTokenLifetime,
            SigningCredentials = new SigningCredentials(SigningKey, SecurityAlgorithms.HmacSha256)
        });
    }

    public string CreateRefreshToken(StandInUser user)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        _state.RefreshTokens[token] = new RefreshTokenEntry
        {
            UserId = user.Id,
            ExpiresUtc = DateTimeOffset.UtcNow + _options.RefreshTokenLifetime
        };
        return token;
    }

    /// <summary>The sign-in answer: both tokens and the badges earned since the last one.</summary>
    public LoginResponse SignIn(StandInUser user, string? appType)
    {
        user.SignInAppTypes.Add(appType ?? string.Empty);
        user.PendingBadges.AddRange(Routes.GamificationRoutes.Award(user, _state));
        var badges = user.PendingBadges.ToList();
        user.PendingBadges.Clear();
        return new LoginResponse
        {
            UserId = user.Id,
            AccessToken = CreateAccessToken(user),
            RefreshToken = CreateRefreshToken(user),
            NewBadges = badges.Count > 0 ? badges : null
        };
    }

    private static void AddIfSet(Dictionary<string, object> claims, string type, string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            claims[type] = value;
        }
    }
}
