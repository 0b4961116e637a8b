/*
 * Declares one async signal that authentication state has changed.
 */
namespace PeldaTia.Shared.Services;

public interface IAuthStateNotifier
{
    Task NotifyAuthenticationStateChangedAsync();
}
