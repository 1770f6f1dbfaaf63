/*
 * Client contract for one server: connect with an optional attempt timeout, disconnect, and send
 * messages or timed requests to a named service, each returning a task.
 */
namespace Evnefen
{
    using System;
    using System.Threading.Tasks;

    public interface IClient
    {
        string ServerAddress { get; }
        string ServerName { get; }

        Task<bool> Connecting { get; }

        Task<bool> Connect(TimeSpan? connectionAttemptTimeout = null);

        void Disconnect();

        Task<bool> TrySend<TMessage>(string service, TMessage data);

        Task<Request<TReply>> TryRequest<TRequest, TReply>(string service, TRequest data, TimeSpan timeout);
    }
}
