// Stands in for Sentry.Maui (not served here): UseSentry applies the options and starts nothing, as there is no
// error-reporting service on this machine. SentryMauiOptions extends the served Sentry.Extensions.Logging options.
using Microsoft.Extensions.DependencyInjection;
using Sentry.Extensions.Logging;
using Sentry.Maui;

namespace Sentry.Maui
{
	public class SentryMauiOptions : SentryLoggingOptions
	{
	}
}

namespace Microsoft.Maui.Hosting
{
	public static class SentryMauiAppBuilderExtensions
	{
		public static MauiAppBuilder UseSentry(this MauiAppBuilder builder, Action<SentryMauiOptions>? configureOptions)
		{
			var options = new SentryMauiOptions();
			configureOptions?.Invoke(options);
			builder.Services.AddSingleton(options);
			return builder;
		}
	}
}
