/*
 * Keeps one client connection to a single server address alive by creating sessions, replacing
 * them before their lifetime runs out, and reconnecting when they end. TryConnect races each new
 * session's readiness against a disconnect signal and a timeout. On success it installs the
 * session as Session and arms a one-shot timer that later calls SessionLifeTimeEnding.
 * SessionEnding and SessionLifeTimeEnding both start a fresh TryConnect and store it as
 * Connecting. Session, Connecting and the timer are changed only under connectionLock. Sends and
 * requests always go to ServerAddress over whatever Session currently holds.
 */
using System;
using System.Threading.Tasks;

namespace Evnefen
{
    internal class Client : ClientBase
    {
        /// <summary>
        /// When false, TryConnect stops after one failed attempt, and an ended session drops the
        /// connection instead of reconnecting.
        /// </summary>
        private readonly bool keepAlive;

        internal ClientSession Session;

        /// <summary>
        /// One-shot timer for the current session, disposed and cleared whenever Session is
        /// replaced or dropped; SessionLifeTimeEnding also ignores sessions that are no longer
        /// current.
        /// </summary>
        private System.Threading.Timer sessionLifeTimeEnding;

        /// <summary>
        /// Lead time before a session's lifetime ends at which its replacement is started; it is
        /// also how long that replacement gets to succeed.
        /// </summary>
        private readonly TimeSpan reconnectTimeBeforeSessionLifeTimeEnds;

        private readonly TimeSpan heartbeatTimeout;

        public override string ServerAddress { get; }

        public override string ServerName => Session.RemotePeerName;

        internal Client(
            IEvnefenContainer container,
            string serverAddress,
            ConnectionSettings settings,
            ConnectionLost connectionLost = null,
            TimeSpan? heartbeatTimeout = null,
            bool keepAlive = true) : base(container, settings, connectionLost)
        {
            this.keepAlive = keepAlive;
            this.ServerAddress = serverAddress;

            // Up to four bytes of the local peer name, zero-padded, seed the random offset, so
            // within one runtime the same name always gets the same lead time. The result lies
            // between 60 and 299 seconds, for example 60 + 135 = 195.
            byte[] localPeerNamePadded = new byte[4];
            Array.Copy(this.Settings.LocalPeerName,
                localPeerNamePadded, Math.Min(this.Settings.LocalPeerName.Length, 4));
            this.reconnectTimeBeforeSessionLifeTimeEnds = TimeSpan.FromSeconds(60 +
                new Random(BitConverter.ToInt32(localPeerNamePadded, 0)).Next(240));

            // Serves both as the session heartbeat and as the wait between failed session
            // creations.
            this.heartbeatTimeout = heartbeatTimeout ?? TimeSpan.FromMinutes(1);
        }

        protected override async Task<bool> TryConnect()
        {
            Peer.logger.Debug($"{this.name} is trying to connect to [{this.ServerAddress}].");
            ClientSession newSession = null;
            // DropConnection puts a new source in place at once, so this attempt tests the one it started with.
            Task disconnected = this.disconnecting.Task;
            try
            {
                bool stopReconnecting = false;
                do
                {
                    // Building the session throws when the socket cannot connect; the attempt then
                    // waits one heartbeatTimeout, and continue jumps to the loop condition, so
                    // without keepAlive it gives up.
                    try
                    {
                        newSession = new ClientSession(
                            this.ServerAddress,
                            this.Settings,
                            this.Receive,
                            this.SessionEnding,
                            container.SocketFactory,
                            this.heartbeatTimeout);
                    }
                    catch (Exception exception)
                    {
                        Peer.logger.Error(exception, "Cannot create client session because connection of client socket throws exception.");
                        Peer.logger.Info($"Connection attempt will be retried every [{this.heartbeatTimeout.TotalSeconds}] seconds");
                        await Task.Delay(this.heartbeatTimeout).ConfigureAwait(false);
                        continue;
                    }

                    // Whichever finishes first decides the attempt: readiness, a disconnect
                    // requested meanwhile, or the configured attempt timeout.
                    Task winner = await Task.WhenAny(
                        newSession.IsReady,
                        disconnected,
                        Task.Delay(this.Settings.ConnectionAttemptTimeout)).ConfigureAwait(false);

                    // IsReady completing with false counts as a failure, just like a timeout.
                    if (winner == newSession.IsReady && newSession.IsReady.Result)
                    {
                        lock (this.connectionLock)
                        {
                            // A disconnect may complete while this thread waits for the lock; the
                            // session is then not installed and is killed below.
                            if (!disconnected.IsCompleted)
                            {
                                this.Session = newSession;
                                this.Connected();

                                this.sessionLifeTimeEnding?.Dispose();
                                this.sessionLifeTimeEnding = null;
                                // Plain sessions get no renewal timer. Otherwise the timer fires
                                // the lead time before the lifetime ends, or at the lifetime
                                // itself when that is shorter: 3600 s with a 195 s lead gives 3405
                                // s, while 100 s gives 100 s.
                                if (this.Settings.Security?.Encryption == Encryption.Plain)
                                {
                                    Peer.logger.Debug("Session lifetime is ignored and the session will not expire");
                                }
                                else
                                {
                                    TimeSpan dueTime = this.Session.LifeTime > this.reconnectTimeBeforeSessionLifeTimeEnds ?
                                        this.Session.LifeTime.Subtract(this.reconnectTimeBeforeSessionLifeTimeEnds) :
                                        this.Session.LifeTime;
                                    // The callback captures newSession, so SessionLifeTimeEnding
                                    // can tell it apart from any later session.
                                    this.sessionLifeTimeEnding = new System.Threading.Timer(_ =>
                                        this.SessionLifeTimeEnding(newSession), null, dueTime, System.Threading.Timeout.InfiniteTimeSpan);
                                }
                                return true;
                            }
                        }
                    }

                    // Reached on timeout, failure, disconnect or a lost race, so the unused
                    // session is killed before the next try.
                    newSession.Kill("Connection attempt timed out.");
                    // The killed session can forbid further attempts, which ends the loop.
                    stopReconnecting = newSession.StopReconnecting;
                }
                while (this.keepAlive && !disconnected.IsCompleted && !stopReconnecting);

                Peer.logger.Info($"{name} {(disconnected.IsCompleted ? "stopped trying to" : "could not")} connect " +
                    $"to [{ServerAddress}].");
            }
            catch (Exception exception)
            {
                Peer.logger.Error(exception, $"{this.name} failed to connect to [{this.ServerAddress}].");
                newSession?.Kill("Connection attempt failed.", true);
            }

            lock (this.connectionLock)
            {
                // Only the failing path clears Connecting here.
                this.Connecting = null;
            }

            return false;
        }

        internal override void SessionEnding(string remotePeer, ISession endingSession)
        {
            Task<bool> localConnecting;
            lock (this.connectionLock)
            {
                // Endings of sessions that are no longer current are ignored, and so are endings
                // while an attempt is already running.
                if (!object.ReferenceEquals(this.Session, endingSession) || this.Connecting != null)
                {
                    return;
                }

                // StopReconnecting, or keepAlive being off, drops the whole connection; otherwise
                // the session and its timer are cleared and a new TryConnect becomes Connecting.
                if (this.Session.StopReconnecting)
                {
                    Peer.logger.Warn(
                        $"{name} connection to [{ServerAddress}] was broken, no reconnect attempts will be made.");
                    this.DropConnection();
                }
                else if (!this.keepAlive)
                {
                    this.DropConnection();
                }
                else
                {
                    this.sessionLifeTimeEnding?.Dispose();
                    this.sessionLifeTimeEnding = null;
                    this.Session = null;
                    Peer.logger.Debug($"{name} is trying to reconnect to [{ServerAddress}].");
                    this.Connecting = this.TryConnect();
                }

                localConnecting = this.Connecting;
            }

            // The callback runs outside the lock and receives the connection attempt current at
            // that moment.
            this.connectionLost?.Invoke(localConnecting);
        }

        /// <summary>
        /// Declared async void so it can serve as a timer callback; no caller can observe its
        /// exceptions.
        /// </summary>
        internal async void SessionLifeTimeEnding(ISession endingSession)
        {
            Task<bool> connecting;
            lock (this.connectionLock)
            {
                // Skips when an attempt is already running or when the timer belongs to a session
                // that was already replaced.
                if ((this.Connecting != null) || !object.ReferenceEquals(this.Session, endingSession))
                {
                    return;
                }

                Peer.logger.Debug($"{this.name} session lifetime with [{this.ServerAddress}] will run out in {this.reconnectTimeBeforeSessionLifeTimeEnds.TotalSeconds} seconds. " +
                    "Establishing a new session to avoid connection outage when the old one is dropped by the server.");
                connecting = this.TryConnect();
                this.Connecting = connecting;
            }

            // Before yields true only if the new attempt succeeds within the lead time. TryConnect
            // has then already made the new session current, so only the old one is killed.
            if (await connecting.Before(reconnectTimeBeforeSessionLifeTimeEnds).ConfigureAwait(false))
            {
                endingSession.Kill("Lifetime of this session was running out, a new session was established to replace it.", false);
            }
            else
            {
                // On failure the old session is cleared only if nothing replaced it, then killed,
                // and the possibly still running attempt is reported through connectionLost.
                lock (this.connectionLock)
                {
                    if (object.ReferenceEquals(this.Session, endingSession))
                    {
                        this.Session = null;
                    }
                }

                endingSession.Kill("Lifetime of this session ran out.", false);
                this.connectionLost?.Invoke(connecting);
            }
        }

        public override Task<bool> TrySend<TMessage>(string service, TMessage data)
        {
            // Every send and request targets the single server address.
            return this.TrySend(this.ServerAddress, service, data);
        }

        protected override bool TryGetSession(string remotePeer, out ISession session)
        {
            // remotePeer is ignored because the client holds one session; false means none is
            // installed right now.
            session = this.Session;
            return session != null;
        }

        public override Task<Request<TReply>> TryRequest<TRequest, TReply>(string service, TRequest data, TimeSpan timeout)
        {
            return this.TryRequest<TRequest, TReply>(this.ServerAddress, service, data, timeout);
        }

        protected override void DropConnection()
        {
            // The timer and the current session are cleared under the lock before the base class
            // finishes the disconnect.
            lock (this.connectionLock)
            {
                this.sessionLifeTimeEnding?.Dispose();
                this.sessionLifeTimeEnding = null;
                this.Session?.Kill("Client is disconnecting.");
                this.Session = null;

                base.DropConnection();
            }
        }
    }
}
