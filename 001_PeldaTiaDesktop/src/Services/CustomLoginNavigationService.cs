using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;

namespace PeldaTia.Desktop.Services;

/// <summary>
/// Sends the user to the login page, remembering the page they were on so that Login returns there.
/// </summary>
public class CustomLoginNavigationService : IAuthNavigationService
{
    private readonly NavigationManager _navigation;
    private readonly DataTransferService _dataTransfer;

    public CustomLoginNavigationService(NavigationManager navigation, DataTransferService dataTransfer)
    {
        _navigation = navigation;
        _dataTransfer = dataTransfer;
    }

    public Task NavigateToLoginAsync()
    {
        var currentPath = _navigation.ToBaseRelativePath(_navigation.Uri);
        if (!string.IsNullOrEmpty(currentPath) &&
            !currentPath.StartsWith("login", StringComparison.OrdinalIgnoreCase))
        {
            _dataTransfer.PostLoginReturnUrl = currentPath;
        }

        _navigation.NavigateTo("login");
        return Task.CompletedTask;
    }
}
