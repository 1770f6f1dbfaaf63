/*
 * Sends print notifications of any type, reporting success asynchronously.
 */
using System.Threading.Tasks;

namespace SpoolerInterface
{
    public interface IPrintNotifier : IRemoteProxy
    {
        Task<bool> Send<T>(T printNotification);
    }
}
