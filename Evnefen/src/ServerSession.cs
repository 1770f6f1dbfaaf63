/*
 * Runs the server end of a session accepted on an existing socket. Handshake messages go to
 * ServerHandshakeProtocol. When it finishes, Establish moves the socket to a new session id and
 * appends that id, the server name and the lifetime to the final reply. The client's Ready
 * supplies its name, type and ping interval, ends the handshake timeout and triggers
 * sessionStarting. One timer quits if setup exceeds ConnectionAttemptTimeout, and another quits
 * when the lifetime ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Evnefen
{
  internal class ServerSession : Session
  {
    private readonly Action<string, ISession> sessionStarting;
    private Timer handshakeLifeTimeEnded;
    private Timer lifeTimeEnded;

    public ServerSession(
      byte[] remoteSocketId,
      ConnectionSettings settings,
      Action<string, ISession> sessionStarting,
      Action<string, List<byte[]>> receive,
      Action<string, ISession> sessionEnding,
      IThreadSafeSocket socket,
      TimeSpan lifeTime)
      : base(settings, receive, sessionEnding)
    {
      this.remoteSocketId = remoteSocketId;
      this.logInfo = string.Format("peer [{0}]", this.remoteSocketId.String());
      this.socket = socket;
      this.protocol = new ServerHandshakeProtocol(settings.Security);
      // Threading.Timer accepts due times only up to about 49.7 days (uint.MaxValue milliseconds),
      // so longer lifetimes run without an expiry timer.
      if (lifeTime.TotalMilliseconds < uint.MaxValue)
        this.lifeTimeEnded = new Timer(_ => this.Quit("Session lifetime has ended.", false), null, lifeTime, Timeout.InfiniteTimeSpan);
      this.messageProcessors[SessionMessage.Hello] = frames => this.ProcessHandshake(SessionMessages.Bytes(SessionMessage.Hello), frames);
      this.messageProcessors[SessionMessage.Handshake] = frames => this.ProcessHandshake(SessionMessages.Bytes(SessionMessage.Handshake), frames);
      this.messageProcessors[SessionMessage.Response] = frames => this.ProcessHandshake(SessionMessages.Bytes(SessionMessage.Response), frames);
      this.sessionStarting = sessionStarting;
      this.LifeTime = lifeTime;
      this.handshakeLifeTimeEnded = new Timer(_ => this.Quit(string.Format("Session could not be established within {0} seconds, dropping session.", settings.ConnectionAttemptTimeout.TotalSeconds), false), null, settings.ConnectionAttemptTimeout, Timeout.InfiniteTimeSpan);
    }

    protected override void Establish(List<byte[]> handshake, byte[][] reply)
    {
      // The old socket id is still used in the log text below before the session id replaces it.
      byte[] sessionId = this.socket.SwitchReceiverSocketId(this.remoteSocketId);
      // Three key/value pairs follow the protocol's reply. The keys stay plain and the values are
      // wrapped, which matches ClientSession.ApplySessionSettings. For example, a one-frame
      // Success reply becomes 7 frames.
      byte[][] settingsReply = new byte[reply.Length + 6][];
      reply.CopyTo(settingsReply, 0);
      settingsReply[reply.Length + 0] = ClientSession.sessionIdKey.Bytes();
      settingsReply[reply.Length + 2] = ClientSession.serverIdentityKey.Bytes();
      settingsReply[reply.Length + 4] = ClientSession.sessionLifeTimeKey.Bytes();
      settingsReply[reply.Length + 1] = this.encryption.Wrap(sessionId);
      settingsReply[reply.Length + 3] = this.encryption.Wrap(this.settings.LocalPeerName);
      settingsReply[reply.Length + 5] = this.encryption.Wrap(this.LifeTime.TotalSeconds.ToString(CultureInfo.InvariantCulture).Bytes());
      // Registered before sending, so a Ready that answers these settings already has a handler.
      this.messageProcessors[SessionMessage.Ready] = this.ProcessReady;
      this.TrySendMessage(settingsReply);
      this.logInfo = string.Format("peer [{0}], session [{1}]", this.remoteSocketId.String(), sessionId.String());
      this.remoteSocketId = sessionId;
    }

    private void ProcessReady(List<byte[]> frames)
    {
      // Any Ready, even a repeat, ends the handshake timeout.
      this.handshakeLifeTimeEnded?.Dispose();
      this.handshakeLifeTimeEnded = null;
      lock (this.IsReady)
      {
        if (!this.IsReady.IsCompleted)
        {
          try
          {
            Dictionary<string, byte[]> dictionary = frames.KeyValuePairs();
            this.remotePeer = this.RemotePeerName = dictionary["clientId"].String();
            this.RemotePeerType = dictionary["clientType"].String();
            // The client advertises half its heartbeat timeout, so doubling it restores the full
            // value; for example "5" gives 10 seconds.
            this.HeartbeatTimeout = TimeSpan.FromSeconds(2.0 * double.Parse(dictionary[ClientSession.pingIntervalKey].String(), CultureInfo.InvariantCulture));
          }
          catch (Exception ex)
          {
            // A missing key or an unparsable interval ends the session here, and IsReady stays
            // incomplete.
            this.FatalError("Security error when handling ready message (no reconnect attempts allowed).", ex);
            return;
          }
          this.messageProcessors.Remove(SessionMessage.Hello);
          this.messageProcessors.Remove(SessionMessage.Handshake);
          this.messageProcessors.Remove(SessionMessage.Response);
          Task<bool> sendingReady = this.TrySendMessage(new byte[][]
          {
            SessionMessages.Bytes(SessionMessage.Ready)
          });
          Session.logger.Debug(string.Format("[{0}] Successfully established a server session with a type [{1}] client. HeartbeatTimeout set to [{2}] seconds based on client's ping interval.", this.logInfo, this.RemotePeerType, this.HeartbeatTimeout.TotalSeconds));
          this.SetReady();
          // sessionStarting runs once the Ready send task finishes, whatever its result.
          sendingReady.ContinueWith(_ =>
          {
            this.sessionStarting?.Invoke(this.remotePeer, this);
          });
        }
        else
          this.TrySendMessage(new byte[][]
          {
            SessionMessages.Bytes(SessionMessage.Ready)
          });
      }
    }

    protected override void Dispose(string message, bool isError = false)
    {
      this.handshakeLifeTimeEnded?.Dispose();
      this.handshakeLifeTimeEnded = null;
      this.lifeTimeEnded?.Dispose();
      this.lifeTimeEnded = null;
      base.Dispose(message, isError);
    }
  }
}
