/*
 * Runs one peer session over a shared socket. Receive reads the first frame of each incoming
 * message as a session message type and uses it to pick a processor from messageProcessors.
 * Subclasses drive the handshake through ProcessHandshake and Establish. After SetReady, data
 * messages are unwrapped by the negotiated encryption and passed to the receive callback, and
 * outgoing data goes through TrySend. A one-shot heartbeat timer, restarted by every message
 * except a goodbye, ends the session when the peer goes quiet. Ending sends a goodbye under a
 * write lock that excludes sends and unwraps, and signals the container at most once.
 */
namespace Evnefen
{
    using NetMQ;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    internal abstract class Session : ISession, IReceiver
    {
        protected const string sessionIdKey = "sessionId";
        protected const string serverIdentityKey = "serverIdentity";
        protected const string sessionLifeTimeKey = "sessionLifeTimeInSeconds";
        protected const string pingIntervalKey = "pingIntervalInSeconds";

        protected static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Maps each session message type to its handler. It starts with only Message and Goodbye,
        /// gains Ping and Pong once the handshake is done, and SetReady switches Message to
        /// ProcessMessage. Receive treats a type with no entry as an error.
        /// </summary>
        protected readonly Dictionary<SessionMessage, Action<List<byte[]>>> messageProcessors = new Dictionary<SessionMessage, Action<List<byte[]>>>();
        protected string logInfo;
        protected IThreadSafeSocket socket;
        protected byte[] remoteSocketId;
        protected string remotePeer;
        protected readonly ConnectionSettings settings;
        /// <summary>
        /// Called with remotePeer and this session when a session that became ready ends through
        /// Quit.
        /// </summary>
        private readonly Action<string, ISession> sessionEnding;
        /// <summary>
        /// Receives remotePeer and the decrypted frames of each data message.
        /// </summary>
        private readonly Action<string, List<byte[]>> receive;
        /// <summary>
        /// The readers are sends, unwraps and handshake steps; Dispose takes the write lock so none
        /// of them runs while encryption is disposed and sessionEnded flips. Recursion is allowed
        /// so that code already holding the read lock, such as ProcessHandshake calling Establish,
        /// can enter it again.
        /// </summary>
        private readonly ReaderWriterLockSlim sessionEndLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Completed when the peer's goodbye arrives; Dispose on a ready session waits for it.
        /// </summary>
        private readonly TaskCompletionSource<bool> goodbyeReceived = new TaskCompletionSource<bool>();
        /// <summary>
        /// Result is true after SetReady, or false if the session ends first; Dispose never leaves
        /// it pending.
        /// </summary>
        private readonly TaskCompletionSource<bool> isReady = new TaskCompletionSource<bool>();
        protected HandshakeProtocol protocol;
        protected IEncryptionHandler encryption;
        internal TimeSpan HeartbeatTimeout;
        internal TimeSpan LifeTime;
        /// <summary>
        /// One-shot timer started in SetReady; it is null before then and after Dispose.
        /// </summary>
        private Timer connectionLost;
        private bool sessionEnded;
        /// <summary>
        /// Stays 0 until sessionEnding is raised, then becomes 1; it is swapped atomically.
        /// </summary>
        private int sessionEndingSignaled;
        /// <summary>
        /// Sent to the peer inside the goodbye. It is set by a fatal error, by a permanent Kill, or
        /// by a peer goodbye that asks for it.
        /// </summary>
        protected bool stopReconnecting;

        /// <summary>
        /// Until the handshake finishes, the only message types accepted are data messages, which
        /// go to ProcessMessageBeforeReady, and goodbyes.
        /// </summary>
        protected Session(ConnectionSettings settings, Action<string, List<byte[]>> receive, Action<string, ISession> sessionEnding)
        {
            this.settings = settings;
            this.sessionEnding = sessionEnding;
            this.receive = receive;
            messageProcessors[SessionMessage.Message] = ProcessMessageBeforeReady;
            messageProcessors[SessionMessage.Goodbye] = ProcessGoodbye;
        }

        public Task<bool> IsReady => isReady.Task;
        public string RemotePeerName { get; protected set; }
        public string RemotePeerType { get; protected set; }

        /// <summary>
        /// The socket calls this for every message addressed to this session, each on a thread-pool
        /// task, so calls can overlap.
        /// </summary>
        public void Receive(List<byte[]> frames)
        {
            if (frames.Count < 1)
            {
                Error("Received a message with 0 session frames, message dropped.");
                return;
            }

            // The type frame is matched ignoring case, so the lower-case "goodbye" produced by
            // SessionMessages parses to Goodbye. Types with no processor yet, such as ping before
            // the handshake, end the session as an error.
            var sessionMessageType = frames.Pop().String();
            if (!Enum.TryParse(sessionMessageType, true, out SessionMessage messageType) || !messageProcessors.TryGetValue(messageType, out Action<List<byte[]>> processMessage))
            {
                Error($"Unexpected [{sessionMessageType}] session message received, message dropped.");
                return;
            }

            // Any message except a goodbye pushes the heartbeat deadline a full HeartbeatTimeout
            // ahead. The period stays infinite, so the timer fires at most once per restart.
            if (messageType != SessionMessage.Goodbye)
            {
                connectionLost?.Change(HeartbeatTimeout, Timeout.InfiniteTimeSpan);
            }
            processMessage(frames);
        }

        /// <summary>
        /// Logs at Warn once the handshake is done and at Info otherwise. It then quits with the
        /// error flag set, so the goodbye tells the peer this was an error.
        /// </summary>
        protected void Error(string message, Exception exception = null)
        {
            var warn = protocol?.HandshakeDone == true;
            var logLevel = warn ? NLog.LogLevel.Warn : NLog.LogLevel.Info;
            // While a handshake is unfinished, the text gets a prefix and its first letter
            // lowered. For example, "Invalid message received" with an unnamed protocol becomes
            // "Handshake mismatch, invalid message received". The peer's ProcessGoodbye logs error
            // goodbyes containing "Handshake mismatch" at Info instead of Error.
            if (protocol?.HandshakeDone == false)
            {
                message = (protocol.Name == "" ? "Handshake mismatch, " : protocol.Name + " handshake mismatch, ") + char.ToLowerInvariant(message[0]) + message.Substring(1);
            }

            if (exception != null)
            {
                logger.Log(logLevel, exception, $"[{logInfo}] {message}");
                // The exception text is added only to the goodbye text; the log entry already
                // carries the whole exception.
                message += " Exception message: " + exception.Message;
            }
            else
            {
                logger.Log(logLevel, $"[{logInfo}] {message}");
            }
            Quit(message, true);
        }

        /// <summary>
        /// Ends the session and then informs the container. Of the ending paths, only this one
        /// raises sessionEnding.
        /// </summary>
        internal void Quit(string reason, bool isError = false)
        {
            Dispose(reason, isError);
            NotifyContainer();
        }

        protected virtual void Dispose(string message, bool isError = false)
        {
            // The heartbeat timer is stopped first so it cannot start a second Quit while the
            // goodbye is in progress.
            connectionLost?.Dispose();
            connectionLost = null;

            // The write lock waits for in-flight sends, unwraps and handshake steps. The
            // sessionEnded check means repeated calls send only one goodbye.
            sessionEndLock.EnterWriteLock();
            if (!sessionEnded)
            {
                // A goodbye is the type frame followed by key/value pairs. Its keys are the
                // lower-cased names error, message and stopReconnecting, which ProcessGoodbye
                // looks up.
                var goodbyeToSend = new[]
                {
                    SessionMessages.Bytes(SessionMessage.Goodbye),
                    SessionMessages.Bytes(SessionMessage.Error),
                    isError.Bytes(),
                    SessionMessages.Bytes(SessionMessage.Message),
                    message.Bytes(),
                    SessionMessages.Bytes(SessionMessage.StopReconnecting),
                    stopReconnecting.Bytes(),
                };
                var goodbyeTask = socket.TrySend(remoteSocketId, goodbyeToSend);
                // A ready session also waits for the peer's goodbye; before readiness only our own
                // send is awaited. Either wait is capped by settings.GoodbyeTimeout.
                if (isReady.Task.IsCompleted && isReady.Task.Result)
                {
                    Task.WhenAll(goodbyeTask, goodbyeReceived.Task).Wait(settings.GoodbyeTimeout);
                }
                else
                {
                    goodbyeTask.Wait(settings.GoodbyeTimeout);
                }
                // A send still pending after the timeout counts as not sent.
                var goodbyeSent = goodbyeTask.IsCompleted && goodbyeTask.Result;
                logger.Debug($"[{logInfo}] Session ending, goodbye message [{(isError ? "error: " : "")}{message}{(stopReconnecting ? " Stop reconnecting." : "")}] {(goodbyeSent ? "" : "could not be ")}sent.");
                sessionEnded = true;
                (encryption as IDisposable)?.Dispose();
                encryption = null;
            }
            sessionEndLock.ExitWriteLock();

            // Runs outside the write lock and lets the socket drop its routing entry for this
            // peer.
            socket?.ReceiverDisposing(remoteSocketId);

            // Settling isReady to false lets NotifyContainer read IsReady.Result without blocking.
            // It also wakes any ProcessMessageBeforeReady still waiting, which then drops its
            // message.
            lock (IsReady)
            {
                if (!IsReady.IsCompleted)
                {
                    isReady.SetResult(false);
                }
            }
        }

        private void NotifyContainer()
        {
            // Only a session that actually became ready is reported. The exchange keeps the
            // callback to one call even when several Quit calls race.
            if (IsReady.Result && Interlocked.Exchange(ref sessionEndingSignaled, 1) == 0)
            {
                sessionEnding?.Invoke(remotePeer, this);
            }
        }

        /// <summary>
        /// Marks the goodbye so the peer stops reconnecting, then ends the session as an error.
        /// </summary>
        protected void FatalError(string message, Exception exception)
        {
            stopReconnecting = true;
            Error(message, exception);
        }

        /// <summary>
        /// Handles data that arrives before SetReady. During an unfinished handshake this is an
        /// error. If protocol is null or its handshake is done, the message waits on IsReady; it is
        /// delivered if the session becomes ready and dropped if the session ends.
        /// </summary>
        private async void ProcessMessageBeforeReady(List<byte[]> frames)
        {
            if (protocol?.HandshakeDone == false)
            {
                Error("A message was received before session handshake was complete, message dropped. Message frames: " + frames.FrameString());
                return;
            }

            if (await IsReady.ConfigureAwait(false))
            {
                ProcessMessage(frames);
            }
        }

        private void ProcessMessage(List<byte[]> frames)
        {
            // At least two frames must remain after Receive removed the type frame.
            if (frames.Count < 2)
            {
                Error("Invalid message received, message dropped. Frames: " + frames.FrameString());
                return;
            }

            // Unwrapping under the read lock keeps Dispose from disposing encryption mid-call. A
            // null encryption, as after Dispose, counts as failure.
            sessionEndLock.EnterReadLock();
            var success = encryption?.TryUnwrap(frames) ?? false;
            sessionEndLock.ExitReadLock();
            if (success)
            {
                receive?.Invoke(remotePeer, frames);
            }
            else
            {
                logger.Debug($"[{logInfo}] An incoming message could not be processed, {(sessionEnded ? "session has already ended" : "message decryption failed")}. Frames: {frames.FrameString()}");
            }
        }

        private void ProcessGoodbye(List<byte[]> goodbyeFrames)
        {
            try
            {
                // If reading the pairs or their values throws, the error is logged and the session
                // still ends below.
                var data = goodbyeFrames.KeyValuePairs();
                var message = "Session ended by remote peer.";
                if (data["stopReconnecting"].Bool())
                {
                    stopReconnecting = true;
                    message += " No reconnect attempts should be made.";
                }
                message += " Message from peer: " + data["message"].String();
                // Clean goodbyes log at Debug. Error goodbyes log at Error, or at Info when the
                // peer's text contains "Handshake mismatch".
                var logLevel = !data["error"].Bool() ? NLog.LogLevel.Debug : message.Contains("Handshake mismatch") ? NLog.LogLevel.Info : NLog.LogLevel.Error;
                logger.Log(logLevel, $"[{logInfo}] {message}");
            }
            catch (Exception exception)
            {
                logger.Error(exception, $"[{logInfo}] Invalid goodbye message received. Frames: {goodbyeFrames.FrameString()}");
            }

            // Completing goodbyeReceived first lets any Dispose waiting on it, including the one
            // Quit starts, finish without its timeout.
            goodbyeReceived.TrySetResult(true);
            Quit("Goodbye received.");
        }

        public Task<bool> TrySend(byte[] header, params byte[][] payload)
        {
            // Builds [type][header][payload...]; with two payload frames the array has four slots.
            var frames = new byte[payload.Length + 2][];
            frames[0] = SessionMessages.Bytes(SessionMessage.Message);
            frames[1] = header;
            payload.CopyTo(frames, 2);

            var result = Task.FromResult(false);
            sessionEndLock.EnterReadLock();
            // Wrapping starts at index 1, so the type frame stays readable for the peer's Receive
            // while the header and payload are wrapped. After the session has ended, sending
            // returns a completed false task.
            if (!sessionEnded && encryption.TryWrap(frames, 1))
            {
                result = socket.TrySend(remoteSocketId, frames);
            }
            else
            {
                logger.Debug($"[{logInfo}] A message could be sent, {(sessionEnded ? "session has already ended" : "message encryption failed")}. Payload: {payload.FrameString()}");
            }
            sessionEndLock.ExitReadLock();
            return result;
        }

        /// <summary>
        /// Sends session-level frames such as handshake replies and pongs without wrapping; it is
        /// refused once the session has ended.
        /// </summary>
        protected Task<bool> TrySendMessage(params byte[][] frames)
        {
            sessionEndLock.EnterReadLock();
            var result = sessionEnded ? Task.FromResult(false) : socket.TrySend(remoteSocketId, frames);
            if (sessionEnded)
            {
                logger.Trace($"[{logInfo}] A session message could be sent, because session has already ended. Frames: {frames.FrameString()}");
            }
            sessionEndLock.ExitReadLock();
            return result;
        }

        /// <summary>
        /// Feeds one handshake message to protocol. An unfinished handshake sends the reply back
        /// unwrapped. A finished one installs the negotiated encryption, enables ping and pong, and
        /// hands the frames and reply to Establish. The read lock is released on every path,
        /// including both catches, before Error takes the write lock.
        /// </summary>
        protected void ProcessHandshake(byte[] message, List<byte[]> frames)
        {
            try
            {
                sessionEndLock.EnterReadLock();
                if (sessionEnded)
                {
                    sessionEndLock.ExitReadLock();
                    logger.Trace($"[{logInfo}] A handshake message could be sent, because session has already ended. Payload: {frames.FrameString()}");
                    return;
                }

                var reply = protocol.Evaluate(message, frames);
                if (protocol.HandshakeDone)
                {
                    encryption = protocol.EncryptionHandler;
                    // A ping is answered with a pong that echoes the ping's first frame.
                    messageProcessors[SessionMessage.Ping] = (List<byte[]> data) => TrySendMessage(new[] { SessionMessages.Bytes(SessionMessage.Pong), data[0] });
                    messageProcessors[SessionMessage.Pong] = (List<byte[]> data) => { };
                    Establish(frames, reply);
                }
                else
                {
                    TrySendMessage(reply);
                }
                sessionEndLock.ExitReadLock();
            }
            catch (HandshakeMismatch mismatch)
            {
                // A mismatch ends the session as an error but still allows reconnects; any other
                // exception forbids them.
                sessionEndLock.ExitReadLock();
                Error(mismatch.Message);
            }
            catch (Exception exception)
            {
                sessionEndLock.ExitReadLock();
                FatalError("Fatal error - security problem or session socket creation failed. No reconnect attempts allowed.", exception);
            }
        }

        protected abstract void Establish(List<byte[]> handshake, byte[][] reply);

        /// <summary>
        /// Switches data delivery to ProcessMessage and starts the heartbeat before completing
        /// IsReady, so messages waiting in ProcessMessageBeforeReady resume after the switch.
        /// </summary>
        protected void SetReady()
        {
            messageProcessors[SessionMessage.Message] = ProcessMessage;
            connectionLost = new Timer(_ =>
            {
                // Quit is moved to the thread pool, off the timer callback, because Dispose can
                // block for up to GoodbyeTimeout.
                Task.Run(() => Quit($"No messages received for {HeartbeatTimeout}, remote peer presumed unavailable."));
            }, null, HeartbeatTimeout, Timeout.InfiniteTimeSpan);
            isReady.SetResult(true);
        }

        /// <summary>
        /// Ends the session without raising sessionEnding. Passing permanently makes the goodbye
        /// tell the peer not to reconnect.
        /// </summary>
        public void Kill(string reason, bool permanently = false)
        {
            if (permanently)
            {
                stopReconnecting = true;
            }
            Dispose(reason);
        }

        /// <summary>
        /// Ends the session with a fixed reason and, like Kill, does not notify the container.
        /// </summary>
        public void Dispose()
        {
            Dispose("Session is being disposed.");
        }
    }
}
