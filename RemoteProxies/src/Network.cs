/*
 * Lists the ids of network adapters that are up and have an IPv4 unicast address, and exposes the
 * system's address-change notification.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NLog;

namespace RemoteProxies
{
    public class Network : INetwork
    {
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        public event NetworkAddressChangedEventHandler NetworkAddressChanged
        {
            // Subscriptions go straight to the static NetworkChange event, so handlers stay
            // registered there, independent of this instance, until removed.
            add => NetworkChange.NetworkAddressChanged += value;
            remove => NetworkChange.NetworkAddressChanged -= value;
        }

        public List<string> GetActiveAdapterIds()
        {
            var networkInterfaces = GetActiveIPv4NetworkAdapters();
            var ids = new List<string>();
            foreach (var networkInterface in networkInterfaces)
            {
                // Only IPv4 unicast addresses count, so an adapter that supports IPv4 but has none
                // assigned is skipped; only its first address is logged.
                var ips = networkInterface.GetIPProperties().UnicastAddresses.Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork).ToArray().Select(address => address.Address.ToString()).ToArray();
                if (ips.Length > 0)
                {
                    ids.Add(networkInterface.Id);
                    logger.Debug($"Found active adapter [{ips[0]}] with id [{networkInterface.Id}].");
                }
            }
            return ids;
        }

        private List<NetworkInterface> GetActiveIPv4NetworkAdapters()
        {
            // Filters on IPv4 support and OperationalStatus.Up; whether an address is assigned is
            // checked by the caller.
            return NetworkInterface.GetAllNetworkInterfaces().Where(a => a.Supports(NetworkInterfaceComponent.IPv4) && a.OperationalStatus == OperationalStatus.Up).ToList();
        }
    }
}
