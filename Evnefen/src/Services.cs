/*
 * Maps service names to one-way message handlers and request handlers. Each handler is wrapped to
 * take untyped data, plus a DataType naming the type that data is cast to. Lookups and
 * registrations use concurrent dictionaries, so they can run while messages arrive.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Evnefen
{
    public class Services : IServices, IMessageHandlerProvider
    {
        readonly ConcurrentDictionary<string, MessageHandler> messageHandlers = new ConcurrentDictionary<string, MessageHandler>();
        readonly ConcurrentDictionary<string, RequestHandler> requestHandlers = new ConcurrentDictionary<string, RequestHandler>();

        public bool TryGetHandler(string service, out MessageHandler handler) => messageHandlers.TryGetValue(service, out handler);
        public bool TryGetHandler(string service, out RequestHandler handler) => requestHandlers.TryGetValue(service, out handler);

        /// <summary>
        /// Registering again under the same service name replaces the earlier handler. The binary
        /// data is not passed on, and data of another type makes the cast throw.
        /// </summary>
        public void Register<TMessage>(string service, Action<TMessage> handleMessage) =>
            messageHandlers[service] = new MessageHandler() { Handle = (data, binaryData) => handleMessage((TMessage)data), DataType = typeof(TMessage) };

        /// <summary>
        /// A synchronous reply is wrapped in a completed task, so both request forms share one
        /// asynchronous GetReply.
        /// </summary>
        public void Register<TRequest, TReply>(string service, Func<TRequest, TReply> handleRequest) =>
            requestHandlers[service] = new RequestHandler() { GetReply = (data, binaryData) => Task.FromResult((object)handleRequest((TRequest)data)), DataType = typeof(TRequest) };

        public void Register<TRequest, TReply>(string service, Func<TRequest, Task<TReply>> handleRequest) =>
            requestHandlers[service] = new RequestHandler() { GetReply = async (data, binaryData) => await handleRequest((TRequest)data).ConfigureAwait(false), DataType = typeof(TRequest) };
    }
}
