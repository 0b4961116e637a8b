// Stands in for the platform handlers of MAUI's Application and Window (MauiWinUIApplication/WindowHandler on
// Windows, the UIKit ones on Mac): no native view, only the MauiContext that animations and services are found
// through, and Application.Quit, which stops the host.
using Microsoft.Maui;

namespace PeldaTia.Stubs.Maui.Hosting;

internal sealed class StandInHandler(IMauiContext mauiContext, Action? quit = null) : IElementHandler
{
	public object? PlatformView => null;

	public IElement? VirtualView { get; private set; }

	public IMauiContext? MauiContext { get; private set; } = mauiContext;

	public void SetMauiContext(IMauiContext context) => MauiContext = context;

	public void SetVirtualView(IElement view) => VirtualView = view;

	public void UpdateValue(string property)
	{
	}

	public void Invoke(string command, object? args)
	{
		// Application.Quit invokes the terminate command.
		if (command == "Terminate")
		{
			quit?.Invoke();
		}
	}

	public void DisconnectHandler() => VirtualView = null;
}
