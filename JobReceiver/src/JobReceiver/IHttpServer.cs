using System.Threading.Tasks;
using Owin;

namespace JobReceiver
{
    /// <summary>
    ///     The spooler's HTTP server: started and stopped by the job receiver.
    /// </summary>
    public interface IHttpServer
    {
        bool Start();

        /// <summary>
        ///     Stops accepting requests and completes when the requests in progress have finished.
        /// </summary>
        Task Stop();

        void StartUp(IAppBuilder builder);
    }
}
