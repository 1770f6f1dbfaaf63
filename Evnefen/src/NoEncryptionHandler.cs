/*
 * Pass-through handler for the plain protocol. Wrap and Unwrap return their input unchanged, and
 * the Try methods always report success.
 */
using System.Collections.Generic;

namespace Evnefen
{
    internal class NoEncryptionHandler : IEncryptionHandler
    {
        public byte[] Wrap(byte[] message)
        {
            return message;
        }

        public byte[] Unwrap(byte[] message)
        {
            return message;
        }

        public bool TryWrap(byte[][] frames, int startIndex)
        {
            return true;
        }

        public bool TryUnwrap(List<byte[]> frames)
        {
            return true;
        }

        public void Dispose()
        {
        }
    }
}
