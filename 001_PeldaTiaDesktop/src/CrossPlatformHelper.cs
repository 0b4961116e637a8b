namespace PeldaTia.Desktop;

public static class CrossPlatformHelper
{
    /// <summary>
    /// Runs the action on the UI thread: at once when already there, otherwise through the app's dispatcher.
    /// </summary>
    public static void RunOnMainThread(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is { IsDispatchRequired: true })
        {
            dispatcher.Dispatch(action);
        }
        else
        {
            action();
        }
    }
}
