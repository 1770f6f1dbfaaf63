/*
 * Looks up either a message handler or a request handler by service name.
 */
namespace Evnefen
{
    internal interface IMessageHandlerProvider
    {
        bool TryGetHandler(string service, out MessageHandler handler);

        bool TryGetHandler(string service, out RequestHandler handler);
    }
}
