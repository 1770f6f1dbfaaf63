using System.Collections.Generic;
using System.Threading.Tasks;

namespace JobReceiver
{
    /// <summary>
    ///     Receives jobs: starts and stops what listens for them and hands them on to processing.
    /// </summary>
    public interface IJobReceiver
    {
        bool Start(string uiPath, Dictionary<string, string> userNameCache);

        /// <summary>
        ///     Hands the jobs stored by an earlier run to processing again.
        /// </summary>
        void RunJobRecovery();

        /// <summary>
        ///     Stops processing jobs and returns the cached user names for the next spooler.
        /// </summary>
        Dictionary<string, string> StopProcessingJobs(string newUiPath);

        /// <summary>
        ///     Stops receiving jobs; completes when the jobs being received are done.
        /// </summary>
        Task StopReceivingJobs();
    }
}
