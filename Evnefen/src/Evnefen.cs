/*
 * Entry point that configures NetMQ for the whole process, owns the shared container, and creates
 * clients, client clusters and servers from it. Each factory uses the settings passed in or falls
 * back to the default ones. Dispose first fires the container's Disposing callbacks so connected
 * clients drop their connections. It then disposes the socket factory and cleans up NetMQ.
 */
using NetMQ;
using NLog;
using System;
using System.Reflection;

namespace Evnefen
{
    public class Evnefen : IEvnefen
    {
        static readonly Logger logger = LogManager.GetCurrentClassLogger();

        readonly ConnectionSettings defaultSettings;

        readonly EvnefenContainer container;

        public IServices Services => container.Services;

        public Evnefen(ConnectionSettings defaultSettings, IDataSerializer serializer = null)
        {
            // These NetMQConfig values are global, so they apply to every NetMQ socket in the
            // process, not just this instance. Linger limits how long a closing socket keeps
            // trying to deliver pending messages.
            NetMQConfig.Linger = TimeSpan.FromMilliseconds(100);
            NetMQConfig.MaxSockets = 65536;
            this.defaultSettings = defaultSettings;
            // The serializer is fixed at construction and shared by everything created from this
            // instance.
            container = new EvnefenContainer() { Serializer = serializer ?? new JsonSerializer() };
            logger.Info($"Evnefen version {Assembly.GetExecutingAssembly().GetName().Version} initialized with settings [{defaultSettings}].");
            LogUsedPackages();
        }

        void LogUsedPackages()
        {
            var assemblies = Assembly.GetExecutingAssembly().GetReferencedAssemblies();
            logger.Info("Used assemblies:");
            foreach (var assembly in assemblies)
                logger.Info($"{assembly.Name} {assembly.Version}");
        }

        public IClient CreateClient(string serverAddress, ConnectionLost connectionLost = null, ConnectionSettings settings = null, TimeSpan? heartbeatTimeout = null) =>
            new Client(container, serverAddress, settings ?? defaultSettings, connectionLost, heartbeatTimeout, true);

        public IClientCluster CreateClientCluster(string[] serverAddresses, Action<string> serverAddressChanged = null, bool randomizeServers = true, ConnectionLost connectionLost = null, ConnectionSettings settings = null) =>
            new ClientCluster(container, serverAddresses, settings ?? defaultSettings, serverAddressChanged, randomizeServers, connectionLost);

        public IServer CreateServer(string address, Action<string> clientConnected = null, Action<string> clientDisconnected = null, ConnectionSettings settings = null, TimeSpan? sessionLifeTime = null) =>
            new Server(container, address, settings ?? defaultSettings, clientConnected, clientDisconnected, sessionLifeTime);

        public string FormatServerAddress(string host, int port, Protocol protocol = Protocol.tcp) => $"{protocol}://{host}:{port}";

        public void Dispose()
        {
            // Clients hook DropConnection in here on their first Connect, so this drops every open
            // client connection before the sockets are torn down.
            container.Disposing?.Invoke();
            container.SocketFactory.Dispose();
            logger.Debug("Disposing poller and cleaning up all internal NetMQ threads.");
            // Cleanup acts on NetMQ for the whole process, so other Evnefen instances in the same
            // process are affected too.
            NetMQConfig.Cleanup();
        }
    }

    public class ConnectionSettings
    {
        public readonly byte[] LocalPeerName;

        public readonly string LocalPeerType;

        public readonly SecuritySettings Security;

        /// <summary>
        /// Default connection attempt timeout [1 minute].
        /// </summary>
        public readonly TimeSpan ConnectionAttemptTimeout;

        /// <summary>
        /// Time a communication endpoint receiving a disconnection notice [goodbyeMessage] waits for delayed
        /// messages from the peer that announced own shut down or was not able to notify in catastrophic scenarios [2 s].
        /// This delay is needed to not lose delayed messages without handling them.
        /// </summary>
        public readonly TimeSpan GoodbyeTimeout;

        public ConnectionSettings(string localPeerName, string localPeerType, SecuritySettings security = null, TimeSpan? connectionAttemptTimeout = null, TimeSpan? goodbyeTimeout = null)
        {
            // The name is kept as bytes; ToString converts it back for logging.
            LocalPeerName = localPeerName.Bytes();
            LocalPeerType = localPeerType;
            Security = security ?? new SecuritySettings(); 
            // Unset timeouts default to one minute for connecting and two seconds for goodbye.
            ConnectionAttemptTimeout = connectionAttemptTimeout ?? TimeSpan.FromMinutes(1);
            GoodbyeTimeout = goodbyeTimeout ?? TimeSpan.FromSeconds(2);
        }

        public override string ToString() =>
            $"{nameof(LocalPeerName)}=[{LocalPeerName.String()}], {nameof(LocalPeerType)}=[{LocalPeerType}], {nameof(Security)}=[{Security}], {nameof(ConnectionAttemptTimeout)}=[{ConnectionAttemptTimeout}], {nameof(GoodbyeTimeout)}=[{GoodbyeTimeout}]";
    }
}
