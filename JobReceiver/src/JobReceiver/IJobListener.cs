using System;
using System.Threading.Tasks;

namespace JobReceiver
{
    /// <summary>
    ///     Listens for jobs on the network and hands each connection's job to the processing callback.
    /// </summary>
    public interface IJobListener
    {
        bool Start(Func<JobProcessing, Task<bool>> processJob);

        /// <summary>
        ///     Stops listening; completes when the jobs being received are done.
        /// </summary>
        Task Stop();
    }
}
