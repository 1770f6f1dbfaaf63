/*
 * Socket that sends frames to a remote socket id as a task and manages the ids of the receivers it
 * routes to.
 */
namespace Evnefen
{
    using System;
    using System.Threading.Tasks;

    internal interface IThreadSafeSocket : IDisposable
    {
        Task<bool> TrySend(byte[] remoteSocketId, params byte[][] frames);

        byte[] SwitchReceiverSocketId(byte[] oldSocketId);

        void ReceiverDisposing(byte[] socketId);
    }
}
