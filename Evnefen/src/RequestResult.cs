/*
 * Lists four request outcomes, from failing to send through to success.
 */
namespace Evnefen
{
    public enum RequestResult
    {
        CouldNotSend,
        CouldNotReply,
        Failed,
        Succeeded
    }
}
