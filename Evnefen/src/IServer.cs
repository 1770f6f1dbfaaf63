/*
 * Server contract: start and stop, list and check connected client ids, and send messages or make
 * timed requests to one client by its id.
 */
namespace Evnefen
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface IServer
    {
        ICollection<string> Clients { get; }

        bool Start();

        void Stop();

        bool IsConnected(string clientId);

        Task<bool> TrySend<TMessage>(string clientId, string service, TMessage data);

        Task<Request<TReply>> TryRequest<TRequest, TReply>(string clientId, string service, TRequest data, TimeSpan timeout);
    }
}
