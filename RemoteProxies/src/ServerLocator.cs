/*
 * Finds server locations in three steps: it asks DHCP on each active network adapter for discovery
 * service addresses, queries those services for server endpoints, and writes the endpoints into
 * the location configuration. If nothing is found, it falls back to the location stored under
 * Guid.Empty's string. Start subscribes to network address changes and DHCP changes, runs a first
 * discovery, and listens for DHCP changes on each active adapter. Stop reverses these steps.
 * Change events run the update again on a thread-pool task. stopDiscovery lets location changes,
 * new discovery services and Stop end a discovery that is still running.
 */
namespace RemoteProxies
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Configuration;
    using Contracts;
    using NLog;

    public class ServerLocator : IServerLocator
    {
        private readonly IConfiguration configuration;
        private readonly ILocationConfiguration locationConfiguration;
        private readonly ICommunicationClient communicationClient;
        private readonly IDhcp dhcp;
        private readonly IDiscoveryServiceClient discoveryServiceClient;
        private readonly INetwork network;
        private readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so a single discovery runs at a time across all instances.
        /// </summary>
        private static readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The last discovery service list, used to skip updates when nothing has changed.
        /// </summary>
        private List<string> discoveryServices = new List<string>();
        private List<string> activeAdapters = new List<string>();
        /// <summary>
        /// Not null only while FindServerAddresses is waiting for the discovery client.
        /// </summary>
        private TaskCompletionSource<bool> stopDiscovery;

        public ServerLocator(
            IConfiguration configuration,
            ILocationConfiguration locationConfiguration,
            ICommunicationClient communicationClient,
            IDhcp dhcp,
            IDiscoveryServiceClient discoveryServiceClient,
            INetwork network)
        {
            this.configuration = configuration;
            this.locationConfiguration = locationConfiguration;
            this.communicationClient = communicationClient;
            this.dhcp = dhcp;
            // A location change completes the stop source, which ends any discovery that is still
            // running.
            this.locationConfiguration.LocationChanged += this.LocationChanged;
            this.discoveryServiceClient = discoveryServiceClient;
            this.network = network;
        }

        private void LocationChanged()
        {
            this.stopDiscovery?.TrySetResult(true);
        }

        private void NetworkAddressChanged(object sender, EventArgs eventArgs)
        {
            this.logger.Debug("Network address changed. Discovering changes.");
            var adapters = this.network.GetActiveAdapterIds();
            // An empty adapter list is ignored, and the old adapters and listeners stay. Old [A,B]
            // against new [B,A] is unchanged and returns; new [A,C] has C, so the update goes on.
            if (!adapters.Any() || ((adapters.Count == this.activeAdapters.Count) && !adapters.Except(this.activeAdapters).Any()))
            {
                this.logger.Debug("Active network adapters didn't change, no need to discover locations again.");
                return;
            }

            // Worked out before activeAdapters is overwritten, because the old list is needed
            // here.
            var inactiveAdapters = this.activeAdapters.Except(adapters).ToList();
            this.activeAdapters = adapters;

            // Not awaited, so the event handler returns while discovery runs on the thread pool.
            Task.Run(() =>
            {
                this.UpdateServerAddresses();
            });

            inactiveAdapters.ForEach(inactive =>
            {
                this.dhcp.StopListeningForDhcpChanges(inactive);
            });
            // Called for every active adapter, including adapters that were already being listened
            // to.
            this.activeAdapters.ForEach(a =>
            {
                this.dhcp.ListenForDhcpChanges(a);
            });
        }

        private void UpdateServerAddresses()
        {
            var discoveryServices = this.GetDiscoveryServices(this.activeAdapters);
            if (!discoveryServices.Any())
            {
                this.discoveryServices = discoveryServices;
                this.UseDefaultLocationIfExists();
            }
            else if (discoveryServices.Count == this.discoveryServices.Count && !discoveryServices.Except(this.discoveryServices).Any())
            {
                // Same count and no new address means the same set of discovery services, so
                // nothing is queried.
                this.logger.Debug("Discovered endpoints haven't changed.");
            }
            else
            {
                this.discoveryServices = discoveryServices;
                // Ends any discovery still running before the new list is queried.
                this.stopDiscovery?.TrySetResult(true);
                // Blocks this thread-pool thread until discovery finishes.
                var endpoints = this.FindServerAddresses(this.discoveryServices).Result;
                if (!endpoints.Any())
                {
                    // Update is still called below with the list, even when it is empty.
                    this.UseDefaultLocationIfExists();
                }

                this.locationConfiguration.Update(endpoints);
            }
        }

        private List<string> GetDiscoveryServices(List<string> adapterIds)
        {
            this.logger.Debug("Trying to find Discovery server addresses via DHCP Option 9.");
            // Distinct means an address reported by two adapters is queried only once.
            IEnumerable<string> discoveryServices = adapterIds.SelectMany(this.dhcp.GetDhcpPrintServerAddresses).Distinct();
            this.logger.Debug($"Found [{discoveryServices.Count()}] Discovery server addresses via DHCP Option 9 [{string.Join(",", discoveryServices)}].");
            return discoveryServices.ToList();
        }

        private void UseDefaultLocationIfExists()
        {
            if (this.locationConfiguration.Locations.ContainsKey(Guid.Empty.ToString()))
            {
                var address = this.locationConfiguration.Locations[Guid.Empty.ToString()].Addresses;
                this.logger.Debug($"Using default location [{string.Join(",", address)}].");
                // Makes the default location current and saves it.
                this.locationConfiguration.CurrentLocationId = Guid.Empty.ToString();
                this.locationConfiguration.Save();
            }
            else
            {
                this.logger.Debug("Default location does not exist. Location won't be changed.");
            }

            // FindServerAddresses holds this semaphore while stopDiscovery is set, so this call
            // waits for any running discovery to finish.
            semaphore.Wait();
            try
            {
                this.stopDiscovery?.SetResult(true);
            }
            finally
            {
                semaphore.Release();
            }
        }

        private async Task<List<NetworkEntry>> FindServerAddresses(List<string> discoveryServiceAddresses)
        {
            // Only one discovery runs at a time, and this also guards the creation and clearing of
            // stopDiscovery.
            await semaphore.WaitAsync().ConfigureAwait(false);
            List<NetworkEntry> networkEntries;
            try
            {
                // A fresh stop source is created for each discovery and passed to the client as
                // its stop signal.
                this.stopDiscovery = new TaskCompletionSource<bool>();
                networkEntries = await this.discoveryServiceClient.FindServerAddresses(discoveryServiceAddresses, this.configuration.ControllerPort, this.stopDiscovery.Task).ConfigureAwait(false);
            }
            finally
            {
                // Cleared even on failure, so later stop calls do not touch a source from a
                // discovery that has finished.
                this.stopDiscovery = null;
                semaphore.Release();
            }

            this.logger.Debug("Discovered locations: " + string.Join(", ", networkEntries.Select(x => x.Name)) + " ");

            return networkEntries;
        }

        /// <summary>
        /// Unlike a network address change, a DHCP event always runs the update, without checking
        /// the adapters.
        /// </summary>
        private void DhcpChanged()
        {
            this.logger.Debug("DHCP event raised. Discovering changes");

            Task.Run(() =>
            {
                this.UpdateServerAddresses();
            });
        }

        public async Task<bool> Start()
        {
            this.network.NetworkAddressChanged += this.NetworkAddressChanged;
            this.dhcp.DhcpChanged += this.DhcpChanged;
            this.activeAdapters = this.network.GetActiveAdapterIds();

            // Falls back when DHCP reports no discovery services or the services return no
            // endpoints.
            if (!(await this.TryUpdateServerAddresses().ConfigureAwait(false)))
            {
                this.UseDefaultLocationIfExists();
            }

            this.activeAdapters.ForEach(a =>
            {
                this.dhcp.ListenForDhcpChanges(a);
            });

            // True if any location is known, whether just discovered, stored earlier, or the
            // default.
            return this.locationConfiguration.Locations.Any();
        }

        private async Task<bool> TryUpdateServerAddresses()
        {
            // Also fills the baseline that later change events compare against.
            this.discoveryServices = this.GetDiscoveryServices(this.activeAdapters);
            if (this.discoveryServices.Any())
            {
                var endpoints = await this.FindServerAddresses(this.discoveryServices).ConfigureAwait(false);
                if (endpoints.Any())
                {
                    this.locationConfiguration.Update(endpoints);
                    return true;
                }
            }

            return false;
        }

        public void Stop()
        {
            this.network.NetworkAddressChanged -= this.NetworkAddressChanged;
            this.dhcp.DhcpChanged -= this.DhcpChanged;

            this.stopDiscovery?.TrySetResult(true);
            // Stops listening on the adapters recorded at this moment.
            this.activeAdapters.ForEach(a => this.dhcp.StopListeningForDhcpChanges(a));
        }
    }
}
