/*
 * Keeps one HTTP client per server address in a randomly shuffled list and sends requests through
 * whichever client is currently selected. Connect builds the clients and starts a search that
 * probes each client in list order, each probe limited to half of ConnectionLostTimeout, and
 * repeats after a pause until one answers or Disconnect completes the disconnect source. A send
 * that returns CouldNotSend starts a new search in the background, and the failed response still
 * goes back to the caller. Connecting holds the search in progress, so concurrent callers share
 * one search. UpdateAddresses replaces the list, reuses clients whose host is still present, and
 * keeps the current host selected.
 */
namespace RemoteProxies
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Common;
    using Configuration;

    public class HttpCluster : IHttpCluster
    {
        private readonly IConfiguration configuration;
        private readonly Func<string, HttpClient> createClient;

        /// <summary>
        /// Recreated by each Connect and completed by Disconnect, which ends the search loop in
        /// FindAvailableClient.
        /// </summary>
        private TaskCompletionSource<bool> disconnect;
        private List<HttpClient> clients;
        /// <summary>
        /// -1 means no client is selected, and then CurrentClient and Address are null.
        /// </summary>
        private int currentClientIndex = -1;
        private readonly Random random;
        private readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public HttpCluster(IConfiguration configuration, Func<string, HttpClient> createClient)
        {
            this.configuration = configuration;
            this.createClient = createClient;
            this.random = new Random();
        }

        /// <summary>
        /// Not null only while a search is running, and cleared under the lock once a client is
        /// found.
        /// </summary>
        public Task<bool> Connecting { get; private set; }

        public void UpdateAddresses(string[] addresses)
        {
            // Before Connect, or after Disconnect, clients is null and the call does nothing. Both
            // lists are sorted, so order does not count: new ["b","a"] against hosts a,b is equal
            // and returns early.
            if (this.clients == null || addresses.OrderBy(a => a).SequenceEqual(this.clients.Select(c => c.Address.Host).OrderBy(a => a)))
            {
                return;
            }

            var oldClients = this.clients;
            var currentHost = this.Address?.Host;
            // A client for a host that is already known is kept, and only new hosts get
            // createClient. The merged list is shuffled again.
            this.clients = addresses
                                .Select(a => oldClients.FirstOrDefault(c => c.Address.Host == a) ?? this.createClient(a))
                                .OrderBy(x => this.random.Next())
                                .ToList();
            // Finds the previously selected host again after the shuffle. If that host was
            // removed, the index is -1 until the next successful search.
            var current = this.clients.FirstOrDefault(c => c.Address.Host == currentHost);
            this.currentClientIndex = current != null ? this.clients.IndexOf(current) : -1;
        }

        public Task<bool> Connect(string[] addresses)
        {
            // A fresh source is needed because a source completed by an earlier Disconnect would
            // end the new search at once.
            this.disconnect = new TaskCompletionSource<bool>();
            this.clients = addresses.Select(this.createClient).OrderBy(x => this.random.Next()).ToList();

            // If a search is already running, its task is returned instead of a new one.
            return this.TryConnect();
        }

        private Task<bool> TryConnect()
        {
            Task<bool> connecting;
            // The check and the assignment share one lock, so two callers cannot start two
            // searches at the same time.
            lock (this)
            {
                connecting = this.Connecting;
                if (connecting != null)
                {
                    return connecting;
                }

                this.Connecting = connecting = this.FindAvailableClient();
            }

            return connecting;
        }

        public Action<Uri> AddressChanged { get; set; }

        private async Task<bool> FindAvailableClient()
        {
            // Remembered so that AddressChanged fires only when the search picks a different
            // client.
            var lastClient = this.CurrentClient;
            while (!this.disconnect.Task.IsCompleted)
            {
                // For example, a ConnectionLostTimeout of 10 s gives 5 s per probe and a 5 s pause
                // between rounds.
                var availabilityTimeout = TimeSpan.FromTicks(this.configuration.ConnectionLostTimeout.Ticks / 2);
                for (var index = 0; !this.disconnect.Task.IsCompleted && index < this.clients.Count; ++index)
                {
                    if (await this.clients[index].CheckAvailability(availabilityTimeout)
                                  .Before(this.disconnect.Task, true)
                                  .ConfigureAwait(false))
                    {
                        // Set before the comparison so that CurrentClient already returns the
                        // newly found client.
                        this.currentClientIndex = index;
                        if (this.CurrentClient != lastClient)
                        {
                            this.AddressChanged?.Invoke(this.Address);
                        }

                        lock (this)
                        {
                            // Clearing this lets the next CouldNotSend start a new search.
                            this.Connecting = null;
                        }

                        return true;
                    }
                }

                // Every client failed this round, so the loop waits before it probes them all
                // again.
                await Task.Delay(availabilityTimeout).ConfigureAwait(false);
            }

            // Reached only after disconnect, and Disconnect itself clears Connecting.
            this.currentClientIndex = -1;
            return false;
        }

        private HttpClient CurrentClient => this.currentClientIndex == -1 ? null : this.clients[this.currentClientIndex];

        public Uri Address => this.CurrentClient?.Address;

        /// <summary>
        /// After this, Connect must be called again before anything is sent.
        /// </summary>
        public void Disconnect()
        {
            if (this.Address != null)
            {
                this.logger.Debug($"Disconnecting from {this.Address}.");
            }

            this.disconnect?.TrySetResult(true);
            this.Connecting = null;
            this.clients = null;
            this.currentClientIndex = -1;
        }

        public async Task<Response> TrySend<TRequest>(string service, TRequest requestData, Dictionary<string, string> headers = null)
        {
            // Needs a selected client, meaning a Connect whose search has succeeded.
            var response = await this.CurrentClient.TrySend(service, requestData, headers).ConfigureAwait(false);
            if (response.Status == ResponseStatus.CouldNotSend)
            {
                // Not awaited, so the failed response returns at once while the search runs.
                this.TryConnect();
            }

            return response;
        }

        public async Task<Response<TReply>> SendRequest<TRequest, TReply>(string service, TRequest requestData, Dictionary<string, string> headers = null)
        {
            var response = await this.CurrentClient.SendRequest<TRequest, TReply>(service, requestData, headers).ConfigureAwait(false);
            if (response.Status == ResponseStatus.CouldNotSend)
            {
                this.TryConnect();
            }

            return response;
        }
    }
}
