/*
 * Reports whether the network is connected, and raises an event carrying the new state.
 */
namespace PeldaTia.Desktop.Services;

public interface INetworkConnectivityService
{
    bool IsConnected { get; }

    event EventHandler<bool>? ConnectivityChanged;
}
