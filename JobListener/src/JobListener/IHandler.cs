/*
 * Contract for starting to receive one job from an accepted connection's stream.
 */
using System;
using System.Net.Sockets;
using JobReceiver;

namespace JobListener
{
    public interface IHandler
    {
        JobProcessing Start(NetworkStream source, Guid jobId, string sourceAddress);
    }
}
