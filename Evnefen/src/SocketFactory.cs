/*
 * Creates client and server sockets that share one NetMQPoller, started on its own thread when the
 * first socket is made. Releasing the last tracked socket disposes the poller, and the next
 * creation starts a new one. One lock serializes creation, release and disposal.
 */
namespace Evnefen
{
    using NetMQ;
    using System;
    using System.Collections.Generic;

    internal class SocketFactory : IThreadSafeSocketFactory
    {
        protected readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly object pollerLock = new object();
        private NetMQPoller poller;
        private readonly List<IThreadSafeSocket> sockets = new List<IThreadSafeSocket>();

        public IThreadSafeSocket CreateClientSocket(string address, IReceiver receiver, byte[] socketId = null)
        {
            // The lambda reads the poller field only when Create calls it, after Create has
            // ensured a poller exists.
            return Create(() => new ClientSocket(address, poller, receiver, socketId));
        }

        private IThreadSafeSocket Create(Func<IThreadSafeSocket> create)
        {
            lock (pollerLock)
            {
                if (poller == null)
                {
                    poller = new NetMQPoller();
                    poller.RunAsync();
                }

                var socket = create();
                sockets.Add(socket);
                return socket;
            }
        }

        public IThreadSafeSocket CreateServerSocket(string address, byte[] socketId, Func<byte[], IReceiver> createReceiver)
        {
            return Create(() => new ServerSocket(address, socketId, poller, createReceiver));
        }

        /// <summary>
        /// Disposes the socket even if it is not tracked here; the poller goes away only when a
        /// tracked socket is removed and none remain.
        /// </summary>
        public void Release(IThreadSafeSocket socket)
        {
            lock (pollerLock)
            {
                socket.Dispose();
                if (sockets.Remove(socket) && sockets.Count == 0)
                {
                    poller?.Dispose();
                    poller = null;
                }
            }
        }

        public void Dispose()
        {
            lock (pollerLock)
            {
                // Sockets are disposed before the poller because each one runs its disposal task
                // on the poller and waits for it.
                sockets.ForEach(s => s.Dispose());
                sockets.Clear();
                poller?.Dispose();
                poller = null;
            }
        }
    }
}
