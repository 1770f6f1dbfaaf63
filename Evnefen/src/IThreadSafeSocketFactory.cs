/*
 * Disposable factory for client sockets with one receiver and server sockets that build a receiver
 * for each remote id; it also releases the sockets it made.
 */
namespace Evnefen
{
    using System;

    internal interface IThreadSafeSocketFactory : IDisposable
    {
        IThreadSafeSocket CreateClientSocket(string address, IReceiver receiver, byte[] socketId = null);

        IThreadSafeSocket CreateServerSocket(string address, byte[] socketId, Func<byte[], IReceiver> createReceiver);

        void Release(IThreadSafeSocket socket);
    }
}
