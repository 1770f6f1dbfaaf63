/*
 * Lists five kinds of message: messages, requests, replies, errors and failures.
 */
namespace Evnefen
{
    public enum MessageType
    {
        Message,
        Request,
        Reply,
        Error,
        Failure
    }
}
