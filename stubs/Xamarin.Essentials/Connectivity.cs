// Stand-in for Xamarin.Essentials: Connectivity, online or not as the host sets DeviceHost.Online.
using System;

namespace Xamarin.Essentials
{
    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess => DeviceHost.Online ? NetworkAccess.Internet : NetworkAccess.None;

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        internal static void OnConnectivityChanged() => ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs());
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Xamarin.Essentials' enum also has Unknown, Local and ConstrainedInternet.
    /// </summary>
    public enum NetworkAccess
    {
        None,
        Internet
    }
}
