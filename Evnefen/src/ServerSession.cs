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
      this.logInfo = string.Format("peer [{0}]", (object) this.remoteSocketId.String());
      this.socket = socket;
      this.protocol = (HandshakeProtocol) new ServerHandshakeProtocol(settings.Security);
      if (lifeTime.TotalMilliseconds < 4294967295.0)
        this.lifeTimeEnded = new Timer((_ => this.Quit("Session lifetime has ended.", false)), (object) null, lifeTime, Timeout.InfiniteTimeSpan);
      this.messageProcessors[SessionMessage.Hello] = (Action<List<byte[]>>) (frames => this.ProcessHandshake(SessionMessages.Bytes(SessionMessage.Hello), frames));
      this.messageProcessors[SessionMessage.Handshake] = (Action<List<byte[]>>) (frames => this.ProcessHandshake(SessionMessages.Bytes(SessionMessage.Handshake), frames));
      this.messageProcessors[SessionMessage.Response] = (Action<List<byte[]>>) (frames => this.ProcessHandshake(SessionMessages.Bytes(SessionMessage.Response), frames));
      this.sessionStarting = sessionStarting;
      this.LifeTime = lifeTime;
      this.handshakeLifeTimeEnded = new Timer((_ => this.Quit(string.Format("Session could not be established within {0} seconds, dropping session.", (object) settings.ConnectionAttemptTimeout.TotalSeconds), false)), (object) null, settings.ConnectionAttemptTimeout, Timeout.InfiniteTimeSpan);
    }

    protected override void Establish(List<byte[]> handshake, byte[][] reply)
    {
      byte[] numArray = this.socket.SwitchReceiverSocketId(this.remoteSocketId);
      byte[][] bytesArray = new byte[reply.Length + 6][];
      reply.CopyTo((Array) bytesArray, 0);
      bytesArray[reply.Length + 0] = ClientSession.sessionIdKey.Bytes();
      bytesArray[reply.Length + 2] = ClientSession.serverIdentityKey.Bytes();
      bytesArray[reply.Length + 4] = ClientSession.sessionLifeTimeKey.Bytes();
      bytesArray[reply.Length + 1] = this.encryption.Wrap(numArray);
      bytesArray[reply.Length + 3] = this.encryption.Wrap(this.settings.LocalPeerName);
      bytesArray[reply.Length + 5] = this.encryption.Wrap(this.LifeTime.TotalSeconds.ToString((IFormatProvider) CultureInfo.InvariantCulture).Bytes());
      this.messageProcessors[SessionMessage.Ready] = new Action<List<byte[]>>(this.ProcessReady);
      this.TrySendMessage(bytesArray);
      this.logInfo = string.Format("peer [{0}], session [{1}]", (object) this.remoteSocketId.String(), (object) numArray.String());
      this.remoteSocketId = numArray;
    }

    private void ProcessReady(List<byte[]> frames)
    {
      Timer timer1 = this.handshakeLifeTimeEnded;
      if (timer1 != null)
        timer1.Dispose();
      this.handshakeLifeTimeEnded = (Timer) null;
      lock (this.IsReady)
      {
        if (!this.IsReady.IsCompleted)
        {
          try
          {
            Dictionary<string, byte[]> dictionary = frames.KeyValuePairs();
            this.remotePeer = this.RemotePeerName = dictionary["clientId"].String();
            this.RemotePeerType = dictionary["clientType"].String();
            this.HeartbeatTimeout = TimeSpan.FromSeconds(2.0 * double.Parse(dictionary[ClientSession.pingIntervalKey].String(), CultureInfo.InvariantCulture));
          }
          catch (Exception ex)
          {
            this.FatalError("Security error when handling ready message (no reconnect attempts allowed).", ex);
            return;
          }
          this.messageProcessors.Remove(SessionMessage.Hello);
          this.messageProcessors.Remove(SessionMessage.Handshake);
          this.messageProcessors.Remove(SessionMessage.Response);
          Task<bool> task = this.TrySendMessage(new byte[][]
          {
            SessionMessages.Bytes(SessionMessage.Ready)
          });
          Session.logger.Debug(string.Format("[{0}] Successfully established a server session with a type [{1}] client. HeartbeatTimeout set to [{2}] seconds based on client's ping interval.", (object) this.logInfo, (object) this.RemotePeerType, (object) this.HeartbeatTimeout.TotalSeconds));
          this.SetReady();
          task.ContinueWith(_ =>
          {
            Action<string, ISession> action = this.sessionStarting;
            if (action == null)
              return;
            action(this.remotePeer, (ISession) this);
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
      Timer timer1 = this.handshakeLifeTimeEnded;
      if (timer1 != null)
        timer1.Dispose();
      this.handshakeLifeTimeEnded = (Timer) null;
      Timer timer2 = this.lifeTimeEnded;
      if (timer2 != null)
        timer2.Dispose();
      this.lifeTimeEnded = (Timer) null;
      base.Dispose(message, isError);
    }
  }
}
