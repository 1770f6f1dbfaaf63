using System;
using System.Threading.Tasks;
using Contracts;

namespace JobReceiver
{
    /// <summary>
    ///     A job on its way in: its JobInfo once known (null when no job came), and the size saved once the
    ///     job is stored (null when it was not).
    /// </summary>
    public class JobProcessing
    {
        public readonly Guid JobId;

        public readonly Task<JobInfo> Initializing;

        public readonly Task<long?> Receiving;

        public JobProcessing(Task<JobInfo> initializing, Task<long?> saving, Guid jobId)
        {
            Initializing = initializing;
            Receiving = saving;
            JobId = jobId;
        }
    }
}
