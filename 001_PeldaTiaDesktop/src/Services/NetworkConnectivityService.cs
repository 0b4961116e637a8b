/*
 * Reports internet availability and forwards MAUI's connectivity changes to subscribers as a
 * simple boolean.
 */
using Microsoft.Maui.Networking;

namespace PeldaTia.Desktop.Services;

public class NetworkConnectivityService : INetworkConnectivityService
{
    public NetworkConnectivityService()
    {
        // The handler attaches to a static event for the lifetime of the process.
        Connectivity.ConnectivityChanged += OnConnectivityChanged;
    }

    /// <summary>
    /// Only full Internet access counts as connected; constrained or local-only access reads as
    /// false.
    /// </summary>
    public bool IsConnected => Connectivity.Current.NetworkAccess == NetworkAccess.Internet;

    public event EventHandler<bool>? ConnectivityChanged;

    private void OnConnectivityChanged(object? sender, ConnectivityChangedEventArgs e)
    {
        var isConnected = e.NetworkAccess == NetworkAccess.Internet;
        ConnectivityChanged?.Invoke(this, isConnected);
    }
}
