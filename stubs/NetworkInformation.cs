// Stand-in for the phone platform's Microsoft.Phone.Net.NetworkInformation. The network state is
// plain settable state that starts connected over Wi-Fi; RaiseNetworkAvailabilityChanged is the
// device's side and raises the change event.
using System;

namespace Microsoft.Phone.Net.NetworkInformation
{
    public enum NetworkNotificationType
    {
        InterfaceConnected,
        InterfaceDisconnected,
        CharacteristicUpdate,
    }

    public class NetworkInterfaceInfo
    {
        public string InterfaceName { get; set; }
        public System.Net.NetworkInformation.NetworkInterfaceType InterfaceType { get; set; }
    }

    public class NetworkNotificationEventArgs : EventArgs
    {
        public NetworkNotificationType NotificationType { get; set; }
        public NetworkInterfaceInfo NetworkInterface { get; set; }
    }

    public static class DeviceNetworkInformation
    {
        public static event EventHandler<NetworkNotificationEventArgs> NetworkAvailabilityChanged;

        /// <summary>
        /// On the phone these three flags are read-only and report the device's state; here they
        /// can be set, which lets tests stage network changes.
        /// </summary>
        public static bool IsNetworkAvailable { get; set; } = true;
        public static bool IsCellularDataEnabled { get; set; } = false;
        public static bool IsWiFiEnabled { get; set; } = true;

        public static void RaiseNetworkAvailabilityChanged(NetworkNotificationType type, NetworkInterfaceInfo networkInterface)
        {
            EventHandler<NetworkNotificationEventArgs> handler = NetworkAvailabilityChanged;
            if (handler != null)
            {
                handler(null, new NetworkNotificationEventArgs { NotificationType = type, NetworkInterface = networkInterface });
            }
        }
    }
}
