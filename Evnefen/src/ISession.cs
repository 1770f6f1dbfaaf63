/*
 * Disposable session exposing a readiness task and the peer's name, sending a header with payload,
 * and offering a kill that can forbid reconnects.
 */
namespace Evnefen
{
    using System;
    using System.Threading.Tasks;

    internal interface ISession : IDisposable
    {
        Task<bool> IsReady { get; }

        string RemotePeerName { get; }

        Task<bool> TrySend(byte[] header, params byte[][] payload);

        void Kill(string reason, bool permanently = false);
    }
}
