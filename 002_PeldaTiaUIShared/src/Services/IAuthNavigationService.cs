namespace PeldaTia.UI.Shared.Services;

/// <summary>
/// Sends the user to the platform's sign-in page.
/// </summary>
public interface IAuthNavigationService
{
    Task NavigateToLoginAsync();
}
