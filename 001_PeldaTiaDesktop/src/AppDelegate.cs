/*
 * Exposes the MAUI application delegate to the native runtime as AppDelegate.
 */
using Foundation;

namespace PeldaTia.Desktop
{
	[Register("AppDelegate")]
	public class AppDelegate : MauiUIApplicationDelegate
	{
	}
}
