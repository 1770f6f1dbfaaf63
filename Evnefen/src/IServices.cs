/*
 * Registers handlers by service name for one-way messages, requests with synchronous replies, and
 * requests whose replies come back as tasks.
 */
namespace Evnefen
{
    using System;
    using System.Threading.Tasks;

    public interface IServices
    {
        void Register<TMessage>(string service, Action<TMessage> handleMessage);

        void Register<TRequest, TReply>(string service, Func<TRequest, TReply> handleRequest);

        void Register<TRequest, TReply>(string service, Func<TRequest, Task<TReply>> handleRequest);
    }
}
