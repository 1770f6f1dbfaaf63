/*
 * Provides the shared connection life cycle for single clients and clusters, plus the Request
 * result type returned by request calls. Connect and Disconnect keep a usage count under
 * connectionLock. The first Connect starts the subclass's TryConnect and hooks DropConnection to
 * container disposal; later callers share the same Connecting task, and the last Disconnect drops
 * the connection. Subclasses call Connected once a server answers, and they supply TryConnect, the
 * send methods and any extra DropConnection steps.
 */
using System;
using System.Threading.Tasks;

namespace Evnefen
{
    public struct Request<TReply>
    {
        public readonly RequestResult Result;
        public readonly TReply Reply;
        public readonly string Error;

        /// <summary>
        /// Preset results for the common failure outcomes, with a default reply and no error text.
        /// </summary>
        internal static readonly Request<TReply> CouldNotSend = new Request<TReply>(RequestResult.CouldNotSend, default(TReply));
        internal static readonly Request<TReply> CouldNotReply = new Request<TReply>(RequestResult.CouldNotReply, default(TReply));
        internal static readonly Request<TReply> Failed = new Request<TReply>(RequestResult.Failed, default(TReply));

        public Request(RequestResult result, TReply reply, string error = null)
        {
            Result = result;
            Reply = reply;
            Error = error;
        }
    }

    abstract class ClientBase : Peer, IClient
    {
        protected IClient client;
        /// <summary>
        /// Required to prevent disconnecting on each failed connection attempt of a cluster client.
        /// </summary>
        protected bool connected;
        /// <summary>
        /// Guards usage, connected and Connecting; ClientCluster also takes it when it replaces
        /// Connecting.
        /// </summary>
        protected readonly object connectionLock = new object();
        protected readonly string name;
        protected readonly ConnectionLost connectionLost;
        /// <summary>
        /// Non-null only while an attempt is running; Connected and DropConnection set it back to
        /// null.
        /// </summary>
        public Task<bool> Connecting { get; protected set; }

        /// <summary>
        /// Number of Connect calls not yet matched by Disconnect; the connection is dropped when it
        /// returns to zero.
        /// </summary>
        int usage;

        public abstract string ServerAddress { get; }
        public abstract string ServerName { get; }

        protected ClientBase(IEvnefenContainer container, ConnectionSettings settings, ConnectionLost connectionLost = null) : base(container, settings)
        {
            name = $"{GetType().Name} [{Settings.LocalPeerName.String()}]";
            this.connectionLost = connectionLost;
        }

        /// <summary>
        /// Connects the client to the server with retry.
        /// </summary>
        public async Task<bool> Connect(TimeSpan? connectionAttemptTimeout = null)
        {
            Task<bool> connecting;
            lock (connectionLock)
            {
                // Connection attempt is initiated only by the owner of an instance, subsequent call from this owner,
                // needed to get result of connection attempt in situations when the instance is also used by ClientCluster handling a connection loss.
                if (++usage == 1)
                {
                    container.Disposing += DropConnection;
                    Connecting = TryConnect(); // Connect until success or disconnect.
                }
                else
                {
                    logger.Trace($"{name} usage up to [{usage}].");
                    if (connected)
                        return true; // Not first connection attempt, but already connected.
                }
                // Initial connection continues this instance with connection attempt timeout.
                // Subsequent connection attempts are continued by this instance ignoring the timeout.
                // This instance also receives call in a loss of connection.
                connecting = connectionAttemptTimeout != null ? Connecting.Before((TimeSpan)connectionAttemptTimeout) : Connecting;
            }
            // A false result releases this caller's usage, so a failed first Connect goes back to
            // zero usage and unhooks from container disposal.
            if (!await connecting.ConfigureAwait(false))
            {
                Disconnect();
                return false;
            }
            return true;
        }

        public void Disconnect()
        {
            lock (connectionLock)
            {
                // The usage > 0 guard makes surplus Disconnect calls no-ops instead of driving the
                // count negative.
                if (usage > 0 && --usage == 0)
                    DropConnection();
                else if (usage > 0)
                    logger.Trace($"{name} usage down to [{usage}].");
            }
        }

        protected void Connected()
        {
            logger.Info($"{name} connected to [{ServerAddress}].");
            lock (connectionLock)
            {
                connected = true;
                // Clearing Connecting lets a later connection loss start a new attempt instead of
                // reusing this finished one.
                Connecting = null;
            }
        }

        protected virtual void DropConnection()
        {
            lock (connectionLock)
            {
                container.Disposing -= DropConnection;
                // Completes the current disconnecting task for anyone waiting on it; a fresh
                // source is created below for the next connection.
                disconnecting.SetResult(true);
                // Usage goes to zero whatever its count, so every owner must Connect again
                // afterwards.
                usage = 0;
                connected = false;
                Connecting = null;
                disconnecting = new TaskCompletionSource<bool>();
            }
            logger.Info($"{name} disconnected from [{ServerAddress}].");
        }

        /// <summary>
        /// Any failure reported for the remote peer drops the whole connection, whatever its usage
        /// count.
        /// </summary>
        protected override void HandleFailure(string remotePeer, string message)
        {
            DropConnection();
        }

        protected abstract Task<bool> TryConnect();

        public abstract Task<bool> TrySend<TMessage>(string service, TMessage data);

        public abstract Task<Request<TReply>> TryRequest<TRequest, TReply>(string service, TRequest data, TimeSpan timeout);
    }
}
