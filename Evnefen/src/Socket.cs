/*
 * Wraps a NetMQ dealer or router socket so that creation, sends and disposal all run as tasks
 * scheduled on the NetMQPoller's thread. Received messages are read on that thread and then
 * processed on the thread pool. A router is used when an identity is supplied; its frames carry
 * the remote socket id ahead of an empty delimiter, while a dealer's frames start with the
 * delimiter. Subclasses get only the data frames through ProcessMessage. Dispose clears poller,
 * which makes later sends fail immediately.
 */
namespace Evnefen
{
    using NetMQ;
    using NetMQ.Sockets;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    internal abstract class Socket : IThreadSafeSocket
    {
        /// <summary>
        /// Shared zero-length delimiter frame; SwitchReceiverSocketId also returns it for sockets
        /// that do not route.
        /// </summary>
        private static readonly byte[] emptyFrame = new byte[0];
        protected static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private NetMQSocket socket;
        private NetMQPoller poller;
        /// <summary>
        /// socketLock guards reads, sends and disposal of socket; pollerLock guards poller being
        /// cleared while TrySend schedules work on it.
        /// </summary>
        private readonly object socketLock = new object();
        private readonly object pollerLock = new object();
        private readonly string id;
        protected readonly string address;
        /// <summary>
        /// True exactly when the constructor was given an identity, whether the socket binds or
        /// connects.
        /// </summary>
        protected readonly bool isRouterSocket;

        /// <summary>
        /// Runs Create on the poller's thread and blocks until it finishes, so a bind or connect
        /// failure surfaces here wrapped by Task.Wait.
        /// </summary>
        protected Socket(string address, NetMQPoller poller, bool isServerSocket, byte[] id = null)
        {
            this.address = address;
            this.poller = poller;
            isRouterSocket = id != null;
            // Without a given identity a fresh GUID string is used, so each socket gets a distinct
            // id.
            id = id ?? Guid.NewGuid().ToString().Bytes();
            this.id = id.String();
            var createSocket = new Task(() => Create(id, isServerSocket));
            createSocket.Start(poller);
            createSocket.Wait();
        }

        protected abstract void ProcessMessage(byte[] remoteSocketId, List<byte[]> frames);

        private void Create(byte[] id, bool isServerSocket)
        {
            socket = !isRouterSocket ? new DealerSocket() as NetMQSocket : new RouterSocket();
            socket.Options.Identity = id;
            if (isRouterSocket)
            {
                // RouterHandover lets a new peer that connects with an identity already in use
                // take over that route.
                socket.Options.RouterHandover = true;
            }
            socket.ReceiveReady += Receive;
            try
            {
                // Server sockets bind to the address and client sockets connect to it.
                if (isServerSocket)
                {
                    socket.Bind(address);
                }
                else
                {
                    socket.Connect(address);
                }
                poller.Add(socket);
            }
            catch (Exception exception)
            {
                if (exception is NetMQException netMQException)
                {
                    logger.Error($"[{address}] Failed to create/connect NetMQ socket or start polling it for messages, error code {netMQException.ErrorCode}.");
                }
                // The half-built socket is disposed and cleared before rethrowing, so the
                // constructor's Wait fails and the object holds no live NetMQ socket.
                socket?.Dispose();
                socket = null;
                throw;
            }
        }

        /// <summary>
        /// Runs on the poller thread whenever the socket is readable. It reads one multipart
        /// message and queues processing on the thread pool so the poller stays free for sends,
        /// which lets several messages be processed at once.
        /// </summary>
        private void Receive(object sender, NetMQSocketEventArgs args)
        {
            List<byte[]> message;
            try
            {
                lock (socketLock)
                {
                    // socket is null after Dispose, which yields a null message that is ignored
                    // below; 4 is the expected frame count.
                    message = socket?.ReceiveMultipartBytes(4);
                }
            }
            catch (Exception exception)
            {
                logger.Error(exception, $"[{id}]<-[{address}] Failed to receive a message.");
                return;
            }
            if (message == null)
            {
                return;
            }

            Task.Run(() => ReceiveMessage(message));
        }

        private void ReceiveMessage(List<byte[]> message)
        {
            // A router expects [remoteSocketId][][data...] and a dealer expects [][data...], with
            // at least one data frame. For example, router message [id][][x] passes, while [id][]
            // or [id][y][x] is dropped.
            var firstFrame = isRouterSocket ? 1 : 0;
            if (message.Count <= firstFrame + 1 || message[firstFrame].Length != 0)
            {
                logger.Error($"[{(isRouterSocket && message.Count > 0 ? message[0].String() : address)}] Invalid message received, message dropped. Expected frames:{(isRouterSocket ? "[remoteSocketId]" : "")}[][data]; actual:{message.Select(f => f).FrameString()}.");
                return;
            }

            // The router's identity frame comes off first and the delimiter second, leaving only
            // data frames.
            var remoteSocketId = isRouterSocket ? message.Pop() : null;
            message.Pop(); // Strip empty delimiter frame
            var frames = new List<byte[]>(message.Count);
            foreach (var frame in message)
            {
                frames.Add(frame);
            }
            if (logger.IsTraceEnabled)
            {
                logger.Trace($"[{id}]<-[{address}({remoteSocketId?.String()})] Received frames: {frames.FrameString()}.");
            }
            ProcessMessage(remoteSocketId, frames);
        }

        public Task<bool> TrySend(byte[] remoteSocketId, params byte[][] frames)
        {
            // The outgoing envelope mirrors what ReceiveMessage expects: the identity for routers,
            // then the empty delimiter, then the frames.
            var message = new List<byte[]>();
            if (isRouterSocket)
            {
                message.Add(remoteSocketId);
            }
            message.Add(emptyFrame);
            foreach (var frame in frames)
            {
                message.Add(frame);
            }
            if (logger.IsTraceEnabled)
            {
                logger.Trace($"[{id}]->[{address}({remoteSocketId?.String()})] Sending frames: {frames.FrameString()}.");
            }

            // The send runs on the poller thread. Its result is false when the socket is gone,
            // when NetMQ cannot queue the message without waiting, or when an exception occurs.
            var sendTask = new Task<bool>(() =>
            {
                bool success = false;
                try
                {
                    lock (socketLock)
                    {
                        success = socket != null && socket.TrySendMultipartBytes(message);
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, $"[{id}]->[{address}] TrySendMultipartBytes failed.");
                }
                if (logger.IsTraceEnabled)
                {
                    logger.Trace($"[{id}]->[{address}({remoteSocketId?.String()})] {(success ? "Sent" : "Failed sending")} frames: {message.Skip(isRouterSocket ? 2 : 1).Select(f => f).FrameString()}.");
                }
                return success;
            });
            // Holding pollerLock stops Dispose from clearing poller between the check and
            // scheduling. After disposal the caller gets an already completed false task.
            lock (pollerLock)
            {
                if (poller != null)
                {
                    sendTask.Start(poller);
                    return sendTask;
                }
            }
            logger.Debug($"[{id}]->[{address}({remoteSocketId?.String()})] Socket is disposed, these frames will not be sent: {message.Skip(isRouterSocket ? 2 : 1).Select(f => f).FrameString()}.");
            return Task.FromResult(false);
        }

        /// <summary>
        /// Only routing sockets reassign remote ids; the base class returns the empty frame.
        /// </summary>
        public virtual byte[] SwitchReceiverSocketId(byte[] oldSocketId) => emptyFrame;

        public abstract void ReceiverDisposing(byte[] socketId);

        /// <summary>
        /// Removes the socket from the poller and disposes it on the poller thread, waiting for
        /// completion. Clearing poller afterwards makes a second Dispose return at once.
        /// </summary>
        public virtual void Dispose()
        {
            logger.Trace($"[{address}] disposing socket [{id}]");
            var dispose = new Task(() =>
            {
                try
                {
                    poller.Remove(socket);
                }
                catch (Exception exception)
                {
                    logger.Error(exception, $"Failed to remove socket [{id}] from poller.");
                }
                socket.ReceiveReady -= Receive;
                // Taken so that a Receive running on the same socket does not read from it while
                // it is being disposed.
                lock (socketLock)
                {
                    try
                    {
                        socket.Dispose();
                    }
                    catch (Exception exception)
                    {
                        logger.Error(exception, $"Failed to dispose socket [{id}].");
                    }
                    finally
                    {
                        socket = null;
                    }
                }
            });
            lock (pollerLock)
            {
                if (poller == null)
                {
                    return;
                }
                dispose.Start(poller);
                dispose.Wait();
                poller = null;
            }
        }
    }
}
