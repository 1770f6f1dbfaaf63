/*
 * Signals a handshake message that does not match what the current stage expects.
 */
using System;

namespace Evnefen
{
    internal class HandshakeMismatch : Exception
    {
        public HandshakeMismatch(string message) : base(message)
        {
        }
    }
}
