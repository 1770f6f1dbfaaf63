/*
 * Internal session message kinds, from Hello and Welcome through handshake, traffic and Goodbye.
 */
namespace Evnefen
{
	internal enum SessionMessage
    {
        Hello, Welcome,
        Handshake, Challenge, Response, Success,
        Ready, Message, Error, Ping, Pong,
        Goodbye,
        StopReconnecting
    }
}
