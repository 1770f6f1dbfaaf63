/*
 * Takes the frame list of each incoming message as the socket delivers it.
 */
namespace Evnefen
{
    using System.Collections.Generic;

    internal interface IReceiver
    {
        void Receive(List<byte[]> frames);
    }
}
