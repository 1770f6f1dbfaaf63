/*
 * Spreads one logical client over several server addresses, with at most one member Client active
 * at a time. The constructor builds one Client per distinct address, optionally in shuffled order,
 * and gives each member this cluster's ConnectionLost as its loss callback. TryConnect walks the
 * members round-robin until one connects or the cluster is disconnected, records its index in
 * activeClient and reports the new address on a worker thread. Sends, requests and session lookups
 * all go to the active member.
 * connectionLock and the Connecting task from ClientBase keep a second reconnection search from
 * starting while one is already running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evnefen
{
    class ClientCluster : ClientBase, IClientCluster
    {
        readonly Action<string> serverAddressChanged;
        List<Client> clients;
        string address;
        readonly bool randomizeServers;
        /// <summary>
        /// Used to achieve load balancing, otherwise clients always connect to the first server.
        /// </summary>
        int activeClient = -1;

        /// <summary>
        /// Yields null whenever no member is active: either the -1 reset value, or an index left
        /// beyond the list after an address update. Callers therefore use ?. on it.
        /// </summary>
        Client Client => activeClient < 0 || activeClient >= clients.Count ? null : clients[activeClient];

        public override string ServerAddress => Client?.ServerAddress ?? address;
        public override string ServerName => Client?.ServerName;

        internal ClientCluster(IEvnefenContainer container,
                               IEnumerable<string> serverAddresses,
                               ConnectionSettings settings,
                               Action<string> serverAddressChanged = null,
                               bool randomizeServers = true,
                               ConnectionLost connectionLost = null)
            : base(container, settings, connectionLost)
        {
            this.serverAddressChanged = serverAddressChanged;
            serverAddresses = serverAddresses.Distinct();
            this.randomizeServers = randomizeServers;
            if (randomizeServers)
            {
                var random = new Random();
                // OrderBy with a random key is a lazy shuffle. The ToArray below runs it once, so
                // the member list and the address string share the same order.
                serverAddresses = serverAddresses.OrderBy(_ => random.Next());
            }
            var addresses = serverAddresses.ToArray();
            clients = addresses.Select(address => new Client(container, address, Settings, ConnectionLost, default, addresses.Length == 1)).ToList();
            this.address = string.Join(",", addresses);
        }

        /// <summary>
        /// The -1 means no member is excluded from the first round.
        /// </summary>
        protected override Task<bool> TryConnect() => TryConnect(-1);

        /// <summary>
        /// The loop exits on success or once the cluster is disconnected, and restarts at index 0
        /// after the last member. The member that just lost its connection is skipped once and
        /// retried from the next round: with three members and lastActiveClient 1, the order is
        /// 0, 2, 0, 1, 2 and so on.
        /// </summary>
        async Task<bool> TryConnect(int lastActiveClient)
        {
            // Cleared first so that Client is null and sends fail fast while the search runs.
            activeClient = -1;
            if (clients.Count == 1)
                return await TryConnectClient(0).ConfigureAwait(false);
            var disconnected = disconnecting.Task;
            // Client 0 is connected first so every client start their connection phase with client 0.
            for (int i = 0; !disconnected.IsCompleted; i = i == clients.Count - 1 ? 0 : i + 1)
            {
                if (i == lastActiveClient)
                    lastActiveClient = -1; // Requested server address lost, trying others.
                else if (await TryConnectClient(i).ConfigureAwait(false))
                    return true;
                logger.Trace($"Could not connect to [{clients[i].ServerAddress}] in time, trying to connect the next client.");
            }
            return false;
        }

        async Task<bool> TryConnectClient(int newClient)
        {
            // activeClient and the connected state change only after the member has connected, so
            // a failed attempt leaves the cluster with no active member.
            if (!await clients[newClient].Connect().ConfigureAwait(false))
                return false;
            activeClient = newClient;
            // Connected clears Connecting, which lets the next connection loss start a fresh
            // TryConnect in ConnectionLost.
            Connected();
            // Runs on the thread pool so a slow callback cannot hold up the connection path.
            var serverAddress = ServerAddress;
            Task.Run(() => serverAddressChanged?.Invoke(serverAddress));
            return true;
        }

        /// <summary>
        /// Given to every member as its loss callback; reconnecting is the member's own
        /// reconnection task.
        /// </summary>
        void ConnectionLost(Task<bool> reconnecting)
        {
            if (clients.Count > 1)
            {
                logger.Trace($"Connection to [{ServerAddress}] was lost, trying to connect other clients.");
                Client?.Disconnect(); // Close current client but reconnect client cluster.
            }

            lock (connectionLock)
                if (clients.Count > 1)
                    Connecting = Connecting ?? TryConnect(activeClient);
                else
                    Connecting = reconnecting;
            // Users receive the same task the cluster is waiting on, so they can await the outcome
            // of the reconnection.
            connectionLost?.Invoke(Connecting);
        }

        public void UpdateServerAddresses(IEnumerable<string> serverAddresses)
        {
            var addresses = serverAddresses.Distinct().ToArray();
            // Sorting both sides makes the check order-insensitive, so ["b","a"] against members a
            // and b returns with no change.
            if (addresses.OrderBy(a => a).SequenceEqual(clients.Select(c => c.ServerAddress).OrderBy(a => a)))
                return;
            // Members whose address survives are reused, so their connection is kept; only new
            // addresses get a new Client. The query is lazy and runs in the ToList below before
            // the clients field is replaced, so FirstOrDefault searches the old list.
            IEnumerable<Client> newClients = addresses.Select(a => clients.FirstOrDefault(c => c.ServerAddress == a) ?? new Client(container, a, Settings, ConnectionLost, default, addresses.Length == 1));
            if (randomizeServers)
            {
                var random = new Random();
                newClients = newClients.OrderBy(x => random.Next());
            }
            Client oldConnection = Client;
            clients = newClients.ToList();
            address = string.Join(",", clients.Select(c => c.ServerAddress));
            logger.Trace($"Updated addresses to [{address}].");
            if (oldConnection == null)
                return;
            // The active member is looked up at its place in the new, possibly shuffled list; -1
            // means its address was removed.
            activeClient = clients.IndexOf(oldConnection);
            if (activeClient >= 0)
                return;
            // Cluster currently connected to an old client/server address, connect to a new one.
            logger.Trace($"Update of addresses ruled out current client connected at [{oldConnection.ServerAddress}], disconnecting it and initiating a new connection.");
            // The new search starts before the old member is released, so Connecting is already
            // set when that disconnect happens.
            lock (connectionLock)
                Connecting = TryConnect();
            oldConnection.Disconnect(); // Server to be disconnected most probably disappeared rather than handled a goodbye, so keep the timeout low.
        }

        /// <summary>
        /// With no active member, the send reports false instead of throwing.
        /// </summary>
        public override Task<bool> TrySend<TMessage>(string service, TMessage data) => Client?.TrySend(service, data) ?? Task.FromResult(false);

        /// <summary>
        /// remotePeer is ignored: the cluster has only one server session, the active member's.
        /// </summary>
        protected override bool TryGetSession(string remotePeer, out ISession session)
        {
            session = Client?.Session;
            return session != null;
        }

        /// <summary>
        /// With no active member, the result is CouldNotSend with a default reply.
        /// </summary>
        public override Task<Request<TReply>> TryRequest<TRequest, TReply>(string service, TRequest data, TimeSpan timeout) =>
            Client?.TryRequest<TRequest, TReply>(service, data, timeout) ?? Task.FromResult(new Request<TReply>(RequestResult.CouldNotSend, default));

        internal override void SessionEnding(string remotePeer, ISession session)
        {
            Client?.SessionEnding(remotePeer, session);
        }

        /// <summary>
        /// Releases the active member, or the one still connecting, and clears the index before the
        /// base class resets usage, the connected state and Connecting.
        /// </summary>
        protected override void DropConnection()
        {
            clients.ForEach(c => c.Disconnect());
            activeClient = -1;
            base.DropConnection();
        }
    }
}
