/*
 * Runs the client end of a session. The constructor opens a handshake socket, routes the handshake
 * replies to the protocol and sends its opening message. When the handshake finishes, Establish
 * reads the server's settings, moves to a socket bound to the new session id and sends Ready until
 * the server answers. The first answer retires the handshake handlers and starts a ping that runs
 * at half the heartbeat timeout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Evnefen
{
    internal class ClientSession : Session
    {
        /// <summary>
        /// Kept so the handshake socket can be swapped for a session socket, and so Dispose can
        /// release whichever socket is current.
        /// </summary>
        private readonly IThreadSafeSocketFactory socketFactory;
        /// <summary>
        /// Sent to the server in the Ready message; it is also the first delay and the period of
        /// the ping timer.
        /// </summary>
        protected readonly TimeSpan pingInterval;
        private Timer ping;
        private uint pingNumber;

        internal bool StopReconnecting => this.stopReconnecting;

        public ClientSession(
          string serverAddress,
          ConnectionSettings settings,
          Action<string, List<byte[]>> receive,
          Action<string, ISession> sessionEnding,
          IThreadSafeSocketFactory socketFactory,
          TimeSpan heartbeatTimeout)
          : base(settings, receive, sessionEnding)
        {
            this.remotePeer = serverAddress;
            this.logInfo = string.Format("peer [{0}]", this.remotePeer);
            this.socketFactory = socketFactory;
            // Each handshake message type goes through ProcessHandshake with its own type bytes,
            // so the protocol can check it against the stage it expects.
            this.messageProcessors[SessionMessage.Welcome] = frames => this.ProcessHandshake(SessionMessages.Bytes(SessionMessage.Welcome), frames);
            this.messageProcessors[SessionMessage.Challenge] = frames => this.ProcessHandshake(SessionMessages.Bytes(SessionMessage.Challenge), frames);
            this.messageProcessors[SessionMessage.Success] = frames => this.ProcessHandshake(SessionMessages.Bytes(SessionMessage.Success), frames);
            // This first socket has no session id; ApplySessionSettings replaces it once the
            // server assigns one.
            this.socket = socketFactory.CreateClientSocket(this.remotePeer, this, null);
            this.protocol = new ClientHandshakeProtocol(settings.Security, serverAddress);
            this.TrySendMessage(this.protocol.InitialMessage);
            this.HeartbeatTimeout = heartbeatTimeout;
            // Example: a 10 second heartbeat timeout gives a 5 second ping interval. The server
            // doubles the advertised value back to a 10 second timeout.
            this.pingInterval = TimeSpan.FromTicks(this.HeartbeatTimeout.Ticks / 2L);
        }

        protected override void Establish(List<byte[]> handshake, byte[][] reply)
        {
            this.ApplySessionSettings(handshake);
            this.ExchangeReadyMessages();
        }

        private void ApplySessionSettings(List<byte[]> settingsFrames)
        {
            Dictionary<string, byte[]> dictionary = settingsFrames.KeyValuePairs();
            // The keys match those ServerSession.Establish appends. The values arrive wrapped by
            // the negotiated encryption, and a missing key throws from the dictionary indexer.
            byte[] sessionId = this.encryption.Unwrap(dictionary[ClientSession.sessionIdKey]);
            this.remoteSocketId = this.encryption.Unwrap(dictionary[ClientSession.serverIdentityKey]);
            // The lifetime arrives as a seconds string in invariant culture; for example "3600"
            // becomes one hour.
            this.LifeTime = TimeSpan.FromSeconds(double.Parse(this.encryption.Unwrap(dictionary[ClientSession.sessionLifeTimeKey]).String(), CultureInfo.InvariantCulture));
            this.RemotePeerName = this.remoteSocketId.String();
            IThreadSafeSocket handshakeSocket = this.socket;
            // The replacement socket exists before the handshake socket is released.
            this.socket = this.socketFactory.CreateClientSocket(this.remotePeer, this, sessionId);
            this.socketFactory.Release(handshakeSocket);
            this.logInfo = string.Format("peer [{0}({1})], session [{2}]", this.remotePeer, this.RemotePeerName, sessionId.String());
            Session.logger.Trace(string.Format("[{0}] Session established with lifeTime [{1}].", this.logInfo, this.LifeTime));
        }

        private async void ExchangeReadyMessages()
        {
            this.messageProcessors[SessionMessage.Ready] = this.ProcessReady;
            // Key and value frames alternate, matching the keys that ServerSession.ProcessReady
            // looks up.
            byte[][] readyMessage = new byte[7][]
            {
        SessionMessages.Bytes(SessionMessage.Ready),
        "clientId".Bytes(),
        this.settings.LocalPeerName,
        "clientType".Bytes(),
        this.settings.LocalPeerType.Bytes(),
        ClientSession.pingIntervalKey.Bytes(),
        this.pingInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture).Bytes()
            };
            // Each pass sends Ready and waits up to 200 ms on IsReady, and it repeats while that
            // wait yields false. The server answers every Ready, so a lost message is simply sent
            // again.
            do
            {
                this.TrySendMessage(readyMessage);
            }
            while (!await this.IsReady.Before(TimeSpan.FromMilliseconds(200.0), false).ConfigureAwait(false));
        }

        private void ProcessReady(List<byte[]> frames)
        {
            // The lock and the IsCompleted check turn the server's answers to repeated Ready
            // messages into no-ops after the first one.
            lock (this.IsReady)
            {
                if (this.IsReady.IsCompleted)
                    return;
                this.messageProcessors.Remove(SessionMessage.Welcome);
                this.messageProcessors.Remove(SessionMessage.Challenge);
                this.messageProcessors.Remove(SessionMessage.Success);
                // The first ping fires one interval after the session becomes ready, then once
                // every interval after that.
                this.ping = new Timer(_ =>
                {
                    byte[][] pingFrames = new byte[2][];
                    pingFrames[0] = SessionMessages.Bytes(SessionMessage.Ping);
                    pingFrames[1] = this.pingNumber++.ToString().Bytes();
                    this.TrySendMessage(pingFrames);
                }, null, this.pingInterval, this.pingInterval);
                this.SetReady();
            }
        }

        protected override void Dispose(string message, bool isError = false)
        {
            // The ping timer stops before the base teardown. The socket field is cleared after it
            // is released, so a second Dispose skips the release.
            this.ping?.Dispose();
            this.ping = null;
            base.Dispose(message, isError);
            if (this.socket != null)
                this.socketFactory.Release(this.socket);
            this.socket = null;
        }
    }
}
