/*
 * Disposable entry point that exposes the service registry and builds clients, client clusters and
 * servers, each with optional callbacks and connection settings. It also formats a server address
 * from host, port and protocol, with tcp as the default protocol.
 */
namespace Evnefen
{
    using System;

    public interface IEvnefen : IDisposable
    {
        IServices Services { get; }

        IClient CreateClient(string serverAddress, ConnectionLost connectionLost = null, ConnectionSettings settings = null, TimeSpan? heartbeatTimeout = null);

        IClientCluster CreateClientCluster(string[] serverAddresses, Action<string> serverAddressChanged = null, bool randomizeServers = true, ConnectionLost connectionLost = null, ConnectionSettings settings = null);

        IServer CreateServer(string address, Action<string> clientConnected = null, Action<string> clientDisconnected = null, ConnectionSettings settings = null, TimeSpan? sessionLifeTime = null);

        string FormatServerAddress(string host, int port, Protocol protocol = Protocol.tcp);
    }
}
