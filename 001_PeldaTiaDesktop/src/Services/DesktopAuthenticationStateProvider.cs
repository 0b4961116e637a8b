using PeldaTia.Shared.Services;
using Microsoft.AspNetCore.Components.Authorization;
using System.Security.Claims;

namespace PeldaTia.Desktop.Services;

/// <summary>
/// Builds the signed-in user from the claims of the stored access token. Reads the token through
/// ITokenStorage, not AuthService, because AuthService is created with this class as its notifier.
/// </summary>
public class DesktopAuthenticationStateProvider : AuthenticationStateProvider, IAuthStateNotifier
{
    private readonly ITokenStorage _tokenStorage;
    private readonly TokenManager _tokenManager;

    public DesktopAuthenticationStateProvider(ITokenStorage tokenStorage, TokenManager tokenManager)
    {
        _tokenStorage = tokenStorage;
        _tokenManager = tokenManager;
    }

    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        var claims = _tokenManager.ReadClaims(await _tokenStorage.GetAccessTokenAsync());
        var identity = claims.Count == 0 ? new ClaimsIdentity() : new ClaimsIdentity(claims, "jwt");
        return new AuthenticationState(new ClaimsPrincipal(identity));
    }

    public Task NotifyAuthenticationStateChangedAsync()
    {
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
        return Task.CompletedTask;
    }
}
