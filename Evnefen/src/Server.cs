/*
 * Listens on one server socket and keeps at most one session per remote peer name, giving the base
 * Peer the session lookup that its sends use. Start and Stop are reference-counted. Only the first
 * Start listens, and only the Stop that brings the count to zero, or container disposal, tears
 * everything down. Each incoming connection gets a ServerSession wired to SessionStarting, Receive
 * and SessionEnding. The sessions table and the usage count are guarded by connectionLock.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NetMQ;

namespace Evnefen
{
    internal class Server : Peer, IServer
    {
        private readonly string address;
        protected TimeSpan sessionLifeTime;
        private readonly Action<string> clientConnected;
        private readonly Action<string> clientDisconnected;

        private IThreadSafeSocket socket;
        private readonly string logInfo;
        protected Dictionary<string, ISession> sessions = new Dictionary<string, ISession>();
        public ICollection<string> Clients => sessions.Keys;

        protected readonly object connectionLock = new object();
        protected int usage;

        public Server(IEvnefenContainer container, string address, ConnectionSettings settings,
            Action<string> clientConnected = null, Action<string> clientDisconnected = null, TimeSpan? sessionLifeTime = null)
            : base(container, settings)
        {
            this.address = address;
            this.clientConnected = clientConnected;
            this.clientDisconnected = clientDisconnected;
            // When Settings.Security is null the comparison is false, so the default applies.
            // Plain encryption gets a 20-year lifetime; other settings use the given value or 4
            // hours.
            this.sessionLifeTime = Settings.Security?.Encryption == Encryption.Plain
                                          ? TimeSpan.FromDays(20 * 365)
                                          : sessionLifeTime ?? TimeSpan.FromHours(4);
            logInfo = $"Server [{Settings.LocalPeerName.String()}] at [{address}]";
        }

        public bool Start()
        {
            lock (connectionLock)
            {
                // Two Starts leave usage at 2 and need two Stops. If the first Listen fails, the
                // count goes back to 0.
                usage++;
                if (usage > 1)
                {
                    logger.Trace($"{logInfo} usage up to [{usage}].");
                    return true;
                }


                if (Listen()) return true;

                usage--;
                return false;
            }
        }

        public bool Listen()
        {
            try
            {
                logger.Trace($"{logInfo} is starting to listen for incoming connections.");
                socket = container.SocketFactory.CreateServerSocket(address, Settings.LocalPeerName, Create);
                logger.Info($"{logInfo} started listening for incoming connections.");
            }
            catch (Exception exception)
            {
                logger.Error(exception, $"{logInfo} failed to create a server socket.");
                return false;
            }

            // Disposing the container stops listening whatever the usage count, and StopListening
            // unsubscribes itself.
            container.Disposing += StopListening;
            return true;
        }

        private IReceiver Create(byte[] remoteSocketId)
        {
            logger.Trace($"{logInfo} is responding to an incoming session initiation request.");
            return new ServerSession(remoteSocketId, Settings, SessionStarting, Receive, SessionEnding, socket,
                sessionLifeTime);
        }

        /// <summary>Accepts new session and terminates old one with the same address if one exists.</summary>
        public void SessionStarting(string remotePeerName, ISession newSession)
        {
            ISession oldSession;
            lock (connectionLock)
            {
                sessions.TryGetValue(remotePeerName, out oldSession);
                // The same session announced twice changes nothing.
                if (oldSession == newSession) return;
                sessions[remotePeerName] = newSession;
            }

            // The old session is killed outside the lock. When it ends, SessionEnding finds a
            // different current session, so the entry stays and clientDisconnected is not raised.
            // clientConnected fires on the thread pool, and only for a name that had no prior
            // session.
            if (oldSession != null)
            {
                logger.Debug($"Disconnecting old session for [{remotePeerName}] and replacing it with new one.");
                oldSession.Kill($"A new session for address [{remotePeerName}] replaced this existing session.");
            }
            else if (clientConnected != null) Task.Run(() => clientConnected?.Invoke(remotePeerName));
        }

        internal override void SessionEnding(string remotePeerName, ISession endingSession)
        {
            ISession currentSession;
            lock (connectionLock)
            {
                sessions.TryGetValue(remotePeerName, out currentSession);
                if (currentSession == endingSession)
                    sessions.Remove(remotePeerName);
            }
            // clientDisconnected runs outside the lock, and only when the ending session was the
            // current one.
            if (currentSession == endingSession) clientDisconnected?.Invoke(remotePeerName);
        }

        public void Stop()
        {
            lock (connectionLock)
            {
                // Stop does nothing when usage is already 0. For example, with usage 2, one Stop
                // brings it to 1 (and logs it), and the next brings it to 0 and stops listening.
                if (usage > 0 && --usage == 0)
                {
                    StopListening();
                    return;
                }
                if (usage > 0)
                    logger.Trace($"{logInfo} usage down to [{usage}].");
            }
        }

        private void StopListening()
        {
            lock (connectionLock)
            {
                container.Disposing -= StopListening;
                usage = 0;

                // Completing disconnecting ends the waits in pending requests and request
                // handlers. A fresh instance is installed below so that a later Start begins with
                // an uncompleted signal.
                disconnecting.SetResult(true);
                foreach (var session in sessions.Values)
                    session.Kill("Server is stopping.", false);
                sessions.Clear();
                if (socket != null)
                    container.SocketFactory.Release(socket);
                socket = null;
                disconnecting = new TaskCompletionSource<bool>();
            }
            logger.Info($"{logInfo} stopped listening for incoming connections, disconnecting any existing ones.");
        }

        public bool IsConnected(string clientId) => TryGetSession(clientId, out _);

        protected override bool TryGetSession(string remotePeer, out ISession session)
        {
            // The lock is needed because sessions change as sessions start and end.
            lock (connectionLock) return sessions.TryGetValue(remotePeer, out session);
        }

        public new Task<bool> TrySend<TMessage>(string clientId, string service, TMessage data)
            => base.TrySend(clientId, service, data);

        public new Task<Request<TReply>> TryRequest<TRequest, TReply>(string clientId, string service, TRequest data, TimeSpan timeout)
            => base.TryRequest<TRequest, TReply>(clientId, service, data, timeout);

        protected override void HandleFailure(string remotePeer, string message)
        {
            lock (connectionLock)
            {
                // Kills and removes the peer's current session, and does nothing if there is none.
                if (!sessions.TryGetValue(remotePeer, out var session)) return;

                session.Kill(message);
                sessions.Remove(remotePeer);
            }
        }
    }
}
