/*
 * Asks a discovery service for the network entries of type Api and LocationService.
 * FindServerAddresses connects a client cluster to all given discovery addresses under a fresh
 * peer name, then sends one request. Both steps race one shared cancellation that fires after six
 * seconds or when stopDiscovery completes. A successful reply is returned as is, an exception
 * yields an empty list, and every other outcome yields one fixed default Api entry built from the
 * discovery addresses; the client is disconnected on every path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Contracts;
using Newtonsoft.Json;
using NLog;
using Evnefen;

namespace RemoteProxies
{
    public class DiscoveryServiceClient : IDiscoveryServiceClient
    {
        private readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IEvnefen evnefen;
        private readonly ConnectionSettings connectionSettings;
        private readonly List<NetworkEntryType> discoveryEntries = new List<NetworkEntryType> { NetworkEntryType.Api, NetworkEntryType.LocationService };

        public DiscoveryServiceClient(IEvnefen evnefen, ConnectionSettings connectionSettings)
        {
            this.evnefen = evnefen;
            this.connectionSettings = connectionSettings;
        }

        public async Task<List<NetworkEntry>> FindServerAddresses(List<string> discoveryServiceAddresses, int controllerPort, Task<bool> stopDiscovery)
        {
            var serverAddresses = discoveryServiceAddresses.Select(ip => evnefen.FormatServerAddress(ip, controllerPort, Protocol.tcp)).ToArray();
            // This local shadows the field; the derived settings are built from the injected
            // field.
            var connectionSettings = InfereConnectionSettingsWithUniqueLocalPeerName();
            var client = evnefen.CreateClientCluster(serverAddresses, null, true, reconnecting => { logger.Debug("Connection lost while using discovery service."); }, connectionSettings);

            // Created once before connecting, so connect and request share one six-second budget
            // rather than six seconds each. stopDiscovery ends the wait when it completes, whether
            // its result is true or false.
            var timeout = Task.Delay(TimeSpan.FromSeconds(6));
            var cancelation = Task.WhenAny(timeout, stopDiscovery);
            try
            {
                var connectionTask = client.Connect(TimeSpan.FromSeconds(3));
                // Result is read only after connectionTask has completed, so it does not block; a
                // false result takes the same else branch as a cancellation.
                if (await Task.WhenAny(connectionTask, cancelation).ConfigureAwait(false) == connectionTask && connectionTask.Result)
                {
                    // The 2-second request timeout runs inside whatever remains of the shared
                    // budget.
                    var networkEntriesResponse = client.TryRequest<List<NetworkEntryType>, List<NetworkEntry>>("DiscoveryService.getDiscoveredNetworkEntries", discoveryEntries, TimeSpan.FromSeconds(2));
                    if (await Task.WhenAny(networkEntriesResponse, cancelation).ConfigureAwait(false) == networkEntriesResponse)
                    {
                        // A completed request with any other RequestResult falls through to the
                        // default entry.
                        if (networkEntriesResponse.Result.Result == RequestResult.Succeeded)
                        {
                            return networkEntriesResponse.Result.Reply;
                        }
                    }
                    else
                    {
                        logger.Debug("Killing EVNEFEN TryRequest after timeout.");
                    }
                }
                else
                {
                    logger.Debug("Killing EVNEFEN connect attempt after timeout.");
                }
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Unable to contact discovery service.");
                return new List<NetworkEntry>();
            }
            finally
            {
                client?.Disconnect();
            }

            //default value when nothing could be found
            var defaultEntry = new NetworkEntry(
                "9a305b47-4c7f-4a75-b353-6468df4ed44a",
                "Default2",
                discoveryServiceAddresses.ToArray(),
                NetworkEntryType.Api,
                new Dictionary<string, string> { { "current", "9a305b47-4c7f-4a75-b353-6468df4ed44a" } });

            return new List<NetworkEntry> { defaultEntry };
        }

        private ConnectionSettings InfereConnectionSettingsWithUniqueLocalPeerName()
        {
            // Takes the first seven characters of a new GUID string, which all come before its
            // first hyphen: "3f2a9c1b-..." gives "3f2a9c1"; string.Join turns those characters
            // back into a string.
            var probablyUniquePeerNameEnd = Guid.NewGuid().ToString().Take(7);
            var peerName = string.Join("", probablyUniquePeerNameEnd);
            // If LocalPeerName decodes from UTF-8 to "host", the peer name becomes
            // "host_3f2a9c1-SL"; it differs on each call, and the remaining settings are copied
            // from the injected ones.
            return new ConnectionSettings($"{Encoding.UTF8.GetString(connectionSettings.LocalPeerName)}_{peerName}-SL", "LocationServiceClient",
                connectionSettings.Security, connectionSettings.ConnectionAttemptTimeout, connectionSettings.GoodbyeTimeout);
        }
    }
}
