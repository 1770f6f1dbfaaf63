/*
 * Client-side socket that connects rather than binds and passes the data frames of every incoming
 * message to its single receiver, ignoring the remote socket id. It keeps no per-peer state, so
 * there is nothing to release when a receiver is disposed.
 */
namespace Evnefen
{
    using NetMQ;
    using System.Collections.Generic;

    internal class ClientSocket : Socket
    {
        private readonly IReceiver receiver;

        public ClientSocket(string address, NetMQPoller poller, IReceiver receiver, byte[] id = null) : base(address, poller, false, id)
        {
            this.receiver = receiver;
        }

        protected override void ProcessMessage(byte[] remoteSocketId, List<byte[]> frames)
        {
            receiver.Receive(frames);
        }

        public override void ReceiverDisposing(byte[] socketId)
        {
        }
    }
}
