/*
 * Shows the website's forgot-username page in a web view, with its address built from the
 * configured ApiConfiguration:BaseAddress. Each time the page appears it hides Shell's navigation
 * bar and back button; the navigation handlers only log URLs, and the spinner helpers toggle
 * LoadingSpinner.
 */
using System.Diagnostics;

namespace PeldaTia.Desktop.Pages
{
    public partial class ForgotUsernamePage : ContentPage
    {
        public ForgotUsernamePage()
        {
            // Must run first so ForgotUsernameWebView exists; a base path ending in a slash keeps
            // its last segment, while one without the slash has it replaced by the relative path.
            InitializeComponent();
            // The website's page, on the host of the configured API address (ApiConfiguration:BaseAddress)
            ForgotUsernameWebView.Source = new Uri(new Uri(IPlatformApplication.Current!.Services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()["ApiConfiguration:BaseAddress"]!), "account/forgot-username").AbsoluteUri;
        }

        private void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            Debug.WriteLine($"[ForgotUsernamePage] Navigating to: {e.Url}");
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Keep the navigation bar hidden
            Shell.SetNavBarIsVisible(this, false);
            // Disabling as well as hiding turns off the back button's action, not only its
            // display.
            Shell.SetBackButtonBehavior(this, new BackButtonBehavior { IsVisible = false, IsEnabled = false });
        }

        private void OnNavigated(object sender, WebNavigatedEventArgs e)
        {
            Debug.WriteLine($"[ForgotUsernamePage] Navigated to: {e.Url}");
        }

        private void ShowSpinnerWithTimeout()
        {
            LoadingSpinner.IsVisible = true;
            // The continuation may run off the UI thread, so the hide is marshalled back to the
            // main thread three seconds later.
            Task.Delay(3000).ContinueWith(_ => MainThread.BeginInvokeOnMainThread(() => LoadingSpinner.IsVisible = false));
        }

        private void HideSpinner()
        {
            LoadingSpinner.IsVisible = false;
        }
    }
}
