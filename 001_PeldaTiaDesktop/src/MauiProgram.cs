using PeldaTia.Desktop.FeatureFlags;
#if WINDOWS
using PeldaTia.Desktop.Platforms.Windows;
#endif
using PeldaTia.Desktop.Services;
using PeldaTia.Shared.Models.Configuration;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared;
using PeldaTia.UI.Shared.FeatureFlags;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.LifecycleEvents;
using System.Net;
#if WINDOWS
using PeldaTia.Shared.Models;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Windows.Graphics;
using WinRT.Interop;
#endif

namespace PeldaTia.Desktop;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
			.ConfigureFonts(fonts =>
			{
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
				fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
			})
			.ConfigureLifecycleEvents(events =>
			{
#if WINDOWS
				events.AddWindows(windows =>
				{
					windows.OnWindowCreated(window =>
					{
						// Store the MAUI window so tray service can access it
						WindowManager.MainWindow = window;

						try
						{
							var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
							var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
							var appWindow = AppWindow.GetFromWindowId(windowId);
							// Set the window icon from the EXE path of the running process
							var exePath = Environment.ProcessPath;
							if (!string.IsNullOrEmpty(exePath))
								appWindow.SetIcon(exePath);
						}
						catch (Exception) { }

						// Initialize system tray icon
						try
						{
							var trayService = IPlatformApplication.Current?.Services.GetService<ISystemTrayService>();
							if (trayService != null)
							{
								trayService.Initialize(window);

								// If launched at startup, hide to tray immediately
								if (trayService.WasLaunchedAtStartup)
								{
									// Delay to let the window fully initialize
									Task.Delay(500).ContinueWith(_ =>
									{
										MainThread.BeginInvokeOnMainThread(() =>
										{
											trayService.HideToTray();
										});
									});
								}
							}
						}
						catch (Exception) { }
					});
				});
#endif
			});
		// Load configuration from embedded JSON resource
		var assembly = System.Reflection.Assembly.GetExecutingAssembly();
		var resourceName = "PeldaTia.Desktop.appsettings.json";

		using (var stream = assembly.GetManifestResourceStream(resourceName))
		{
			if (stream != null)
			{
				try
				{
					var config = new ConfigurationBuilder()
						.AddJsonStream(stream)
						.Build();
					builder.Configuration.AddConfiguration(config);
				}
				finally
				{
					// Stream is disposed by above using block
				}
			}
			else
			{
				// Fallback: use in-memory configuration if JSON file not found
				var fallbackConfig = new Dictionary<string, string>
				{
					["ApiConfiguration:Version"] = "v6.0",
					["ApiConfiguration:BaseAddress"] = "https://portal.example/"
				};
				builder.Configuration.AddInMemoryCollection(fallbackConfig);
			}
		}
		// Environment variables (e.g. ApiConfiguration__BaseAddress) override the embedded settings
		builder.Configuration.AddEnvironmentVariables();

		// Bind configuration to model - reads from builder.Configuration which now includes embedded resource
		builder.Services.Configure<ApiConfiguration>(builder.Configuration.GetSection("ApiConfiguration"));
		// Sentry — release uses app version for release health + symbol matching
		builder.UseSentry(options =>
		{
			options.Dsn = "<SENTRY_DSN>";
			options.Release = $"portal-desktop@{AppInfo.VersionString}";
			options.Environment = "production";
			options.Debug = false;
			options.SendDefaultPii = true;
			options.AutoSessionTracking = true;
			options.AttachStacktrace = true;
			options.TracesSampleRate = 0.1;
			options.SampleRate = 1f; // Capture all events
		});

		// Logs and breadcrumbs flow through ILogger → Sentry provider
		builder.Logging.AddSentry(o =>
		{
			o.InitializeSdk = false;
			o.MinimumEventLevel = LogLevel.Error;            // Only exceptions/errors become Sentry Issues
			o.MinimumBreadcrumbLevel = LogLevel.Information; // Trail of context leading up to errors
		});

		builder.Services.AddMauiBlazorWebView();

		var baseAddress = builder.Configuration["ApiConfiguration:BaseAddress"]!;
		builder.Services.AddHttpClient("Unauthenticated", client =>
		{
			client.BaseAddress = new Uri(baseAddress);
		}).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
		{
			DefaultProxyCredentials = CredentialCache.DefaultNetworkCredentials
		});

		builder.Services.AddTransient<JwtAuthorizationHandler>();
		builder.Services.AddHttpClient("Authenticated", client =>
		{
			client.BaseAddress = new Uri(baseAddress);
		}).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
		{
			DefaultProxyCredentials = CredentialCache.DefaultNetworkCredentials
		}).AddHttpMessageHandler<JwtAuthorizationHandler>();

		builder.Services.AddSingleton<ITokenStorage, DesktopTokenStorage>();
		builder.Services.AddScoped<TokenManager>();
		builder.Services.AddSingleton<IApiUrlBuilder, ApiUrlBuilder>();
		builder.Services.AddScoped<IEngagementTrackingService>(sp =>
		{
			var httpClient = sp.GetRequiredService<IHttpClientFactory>().CreateClient("Authenticated");
			var urlBuilder = sp.GetRequiredService<IApiUrlBuilder>();
			return new EngagementTrackingService(httpClient, urlBuilder);
		});
		builder.Services.AddSingleton<IDeviceInfoService, DeviceInfoServiceDesktop>();
		builder.Services.AddSingleton<IExternalLinkService, ExternalLinkServiceDesktop>();
		builder.Services.AddSingleton<IFeatureFlags>(new FeatureFlagsDesktop());
		builder.Services.AddSingleton<IBetaFeatures>(new BetaFeaturesDesktop());
		builder.Services.AddLocalization();
		builder.Services.AddSingleton<ILocalizationService, LocalizationServiceDesktop>();
		builder.Services.AddScoped<ISubscriptionService, SubscriptionService>();
		builder.Services.AddScoped<SubscriptionValidationService>();
		builder.Services.AddScoped<AuthService>(sp =>
		{
			var httpClient = sp.GetRequiredService<IHttpClientFactory>().CreateClient("Unauthenticated");
			var deviceInfo = sp.GetRequiredService<IDeviceInfoService>();
			var tokenStorage = sp.GetRequiredService<ITokenStorage>();
			var tokenManager = sp.GetRequiredService<TokenManager>();
			var authStateNotifier = sp.GetRequiredService<IAuthStateNotifier>();
			var urlBuilder = sp.GetRequiredService<IApiUrlBuilder>();

			var clientType = "blazor-maui-windows";
			var authService = new AuthService(httpClient, tokenStorage, tokenManager, urlBuilder, clientType, deviceInfo, authStateNotifier);
			// Badges reported by sign-in and contest entry go to the page's BadgeEarnedModal
			authService.OnBadgesEarned += badges => sp.GetRequiredService<DataTransferService>().EnqueueBadgeNotifications(badges);
			authService.OnAuthenticationFailed += async () =>
			{
				if (authService.IsLogoutInProgress)
				{
					return;
				}
				try
				{
					// Don't redirect if already on the login page (e.g. fresh install with no stored tokens)
					var nav = sp.GetRequiredService<NavigationManager>();
					var currentPath = nav.ToBaseRelativePath(nav.Uri).Trim('/');
					if (!string.Equals(currentPath, "login", StringComparison.OrdinalIgnoreCase))
					{
						var navigationService = sp.GetRequiredService<IAuthNavigationService>();
						await navigationService.NavigateToLoginAsync();
					}
				}
				catch (InvalidOperationException ex) when (ex.Message.Contains("has not been initialized"))
				{
					Console.WriteLine($"Skipping navigation during startup: {ex.Message}");
				}
				catch (Exception ex)
				{
					Console.WriteLine($"Failed to navigate to login: {ex.Message}");
				}
			};

			return authService;
		});
		// Register Lazy<AuthService> for circuit events to avoid DI errors during save/load
		builder.Services.AddScoped(sp => new Lazy<AuthService>(() => sp.GetRequiredService<AuthService>()));

		builder.Services.AddScoped<DesktopAuthenticationStateProvider>();
		builder.Services.AddScoped<IAuthStateNotifier>(sp => sp.GetRequiredService<DesktopAuthenticationStateProvider>());
		builder.Services.AddScoped<AuthenticationStateProvider>(sp => sp.GetRequiredService<DesktopAuthenticationStateProvider>());
		builder.Services.AddScoped<IAuthNavigationService, CustomLoginNavigationService>();
		builder.Services.AddScoped<IAppStorage, BlazorDesktopStorage>();
		builder.Services.AddScoped<DataTransferService>(); // Cross-page data transfer

		builder.Services.AddScoped<ChatSession>();
		builder.Services.AddSingleton<INetworkConnectivityService, NetworkConnectivityService>();
		builder.Services.AddScoped<IModalService, PeldaTia.Desktop.Services.ModalService>();
		builder.Services.AddScoped<IImageUploadService, ImageUploadService>();
		builder.Services.AddScoped<IAudioTranscriptionService, AudioTranscriptionService>();
		builder.Services.AddSingleton<INativeAudioRecorder, DefaultNativeAudioRecorder>();
		builder.Services.AddSingleton<ICredentialPickerService, NullCredentialPickerService>();
		builder.Services.AddSingleton<IPdfCacheService, PdfCacheService>();

		builder.Services.AddAuthorizationCore();
		builder.Services.AddScoped<IUpdateService, DesktopUpdateService>();
		builder.Services.AddSingleton<IInstallMenuService, InstallMenuServiceDesktop>();
#if WINDOWS
		builder.Services.AddSingleton<ISystemTrayService, SystemTrayService>();
#endif

		return builder.Build();
	}
}
