using PeldaTia.UI.Shared.Services;

namespace PeldaTia.Desktop;

/// <summary>
/// The cross-platform MAUI application: brings back the stored language and shows MainPage inside a
/// NavigationPage, so that the login page can push the native account pages over it.
/// </summary>
public class App : Application
{
    private readonly DataTransferService _dataTransferService;

    public App(DataTransferService dataTransferService, ILocalizationService localizationService)
    {
        _dataTransferService = dataTransferService;
        _ = localizationService.InitializeAsync();
    }

    protected override Window CreateWindow(IActivationState? activationState) =>
        new(new NavigationPage(new MainPage(_dataTransferService)));
}
