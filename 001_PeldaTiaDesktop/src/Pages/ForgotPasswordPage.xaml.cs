/*
 * Shows the website's forgot-password page in a web view, with its address built from the
 * configured ApiConfiguration:BaseAddress. The navigation handlers only log URLs; the spinner
 * helpers toggle LoadingSpinner.
 */
using System.Diagnostics;

namespace PeldaTia.Desktop.Pages
{
    public partial class ForgotPasswordPage : ContentPage
    {
        public ForgotPasswordPage()
        {
            // Must run first so ForgotPasswordWebView exists before its Source is set; the
            // relative path keeps a base path that ends in a slash, but replaces its last segment
            // when the slash is absent.
            InitializeComponent();
            // The website's page, on the host of the configured API address (ApiConfiguration:BaseAddress)
            ForgotPasswordWebView.Source = new Uri(new Uri(IPlatformApplication.Current!.Services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()["ApiConfiguration:BaseAddress"]!), "account/forgot-password").AbsoluteUri;
        }

        private void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            Debug.WriteLine($"[ForgotPasswordPage] Navigating to: {e.Url}");
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        private void OnNavigated(object sender, WebNavigatedEventArgs e)
        {
            Debug.WriteLine($"[ForgotPasswordPage] Navigated to: {e.Url}");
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
