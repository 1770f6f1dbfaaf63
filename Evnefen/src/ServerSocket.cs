/*
 * Router-side socket that gives each remote socket id its own receiver. Receivers are built on the
 * first message through createReceiver and kept in a concurrent map keyed by the string form of
 * the id. SwitchReceiverSocketId moves a receiver to a fresh id. ReceiverDisposing forgets a
 * receiver, so a later message from that id builds a new one.
 */
namespace Evnefen
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;

    using NetMQ;

    internal class ServerSocket : Socket
    {
        private readonly Func<byte[], IReceiver> createReceiver;
        private readonly ConcurrentDictionary<string, IReceiver> receivers = new ConcurrentDictionary<string, IReceiver>();
        private readonly object receiversLock = new object();

        public ServerSocket(string address, byte[] id, NetMQPoller poller, Func<byte[], IReceiver> createReceiver) : base(address, poller, true, id)
        {
            this.createReceiver = createReceiver;
        }

        protected override void ProcessMessage(byte[] socketId, List<byte[]> frames)
        {
            var idString = socketId.String();
            // Double-checked under receiversLock, so concurrent messages from a new id call
            // createReceiver only once.
            if (!receivers.TryGetValue(idString, out IReceiver receiver))
            {
                lock (receiversLock)
                {
                    if (!receivers.TryGetValue(idString, out receiver))
                    {
                        receivers[idString] = receiver = createReceiver(socketId);
                    }
                }
            }
            receiver.Receive(frames);
        }

        public override byte[] SwitchReceiverSocketId(byte[] oldSocketId)
        {
            if (!receivers.TryRemove(oldSocketId.String(), out IReceiver receiver))
            {
                logger.Error($"[{address}] No receiver found for socket id [{oldSocketId.String()}].");
            }

            byte[] newSocketId;
            // Retries until a fresh GUID-based id is free in the map. If no receiver was found,
            // the loop exits after one pass and the new id is returned without being registered.
            do
            {
                newSocketId = Guid.NewGuid().ToString().Bytes();
            } while (receiver != null && !receivers.TryAdd(newSocketId.String(), receiver));

            return newSocketId;
        }

        public override void ReceiverDisposing(byte[] socketId)
        {
            receivers.TryRemove(socketId.String(), out IReceiver receiver);
        }
    }
}
