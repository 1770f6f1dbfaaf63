using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Contracts;

namespace JobStores
{
    /// <summary>
    ///     Keeps received jobs on disk: their data and their JobInfo.
    /// </summary>
    public interface IJobStore
    {
        /// <summary>
        ///     Creates the stream the job's data is received into.
        /// </summary>
        Stream Create(Guid jobId);

        /// <summary>
        ///     Stores the received job with its JobInfo.
        /// </summary>
        Task Save(Guid jobId, JobInfo jobInfo);

        /// <summary>
        ///     Tells whether there is enough free disk space to receive jobs.
        /// </summary>
        bool HasAvailableDiskSpace();

        /// <summary>
        ///     The JobInfo of each job stored.
        /// </summary>
        IEnumerable<JobInfo> GetStoredJobs();
    }
}
