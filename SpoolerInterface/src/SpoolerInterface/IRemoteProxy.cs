/*
 * Starts a proxy asynchronously, reporting success, and stops it synchronously.
 */
using System.Threading.Tasks;

namespace SpoolerInterface
{
    public interface IRemoteProxy
    {
        Task<bool> Start();
        void Stop();
    }
}
