/*
 * Shows the registration web page in a WebView and covers it with a spinner while each navigation
 * loads. The spinner is hidden when loading finishes, or after 15 seconds if it does not. A
 * navigation to a login URL is cancelled and this page is popped, which is the same thing the back
 * handler does.
 */
namespace PeldaTia.Desktop.Pages;

public partial class RegisterPage : ContentPage
{
    public RegisterPage()
    {
        InitializeComponent();
        // The website's page, on the host of the configured API address (ApiConfiguration:BaseAddress)
        RegisterWebView.Source = new Uri(new Uri(IPlatformApplication.Current!.Services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()["ApiConfiguration:BaseAddress"]!), "account/register").AbsoluteUri;
    }

    private void OnNavigating(object sender, WebNavigatingEventArgs e)
    {
        // Lowercasing makes the "/login" match case-insensitive, so "/Account/Login" is caught
        // too.
        var url = e.Url.ToLowerInvariant();
        ShowSpinnerWithTimeout();
        if (url.Contains("/login"))
        {
            // Cancelling keeps the WebView where it is. The spinner shown above is hidden at once
            // because the page is being left.
            e.Cancel = true;
            HideSpinner();
            Dispatcher.Dispatch(async () =>
            {
                await Navigation.PopAsync(); // back to the sign-in page this page was pushed over
            });
        }
    }

    private void OnNavigated(object sender, WebNavigatedEventArgs e)
    {
        HideSpinner();
    }

    private void ShowSpinnerWithTimeout()
    {
        // The method re-posts itself to the UI thread because it changes view properties.
        if (Dispatcher.IsDispatchRequired)
        {
            Dispatcher.Dispatch(ShowSpinnerWithTimeout);
        }
        else
        {
            LoadingSpinner.IsVisible = true;
            RegisterWebView.IsVisible = false;

            // This is a fallback in case Navigated never arrives. If the spinner was already
            // hidden, the check below leaves the views unchanged.
            _ = Task.Delay(15000).ContinueWith(t =>
            {
                if (LoadingSpinner.IsVisible)
                {
                    Dispatcher.Dispatch(HideSpinner);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    private void HideSpinner()
    {
        // The guard makes repeated calls from Navigated, the timeout and the login branch
        // harmless.
        if (LoadingSpinner.IsVisible)
        {
            LoadingSpinner.IsVisible = false;
            RegisterWebView.IsVisible = true;
        }
    }

    private void BackToLogin(object sender, EventArgs e) =>
        Dispatcher.Dispatch(async () =>
        {
            await Navigation.PopAsync(); // back to the sign-in page this page was pushed over
        });
}
