using System;
using System.Collections.Generic;

namespace Contracts
{
    /// <summary>
    ///     File name suffixes of the items the job store keeps for a job: <c>&lt;jobId&gt;&lt;suffix&gt;</c> in the job store folder.
    /// </summary>
    public static class JobSuffixes
    {
        /// <summary>
        ///     The job's print data as it was received.
        /// </summary>
        public sealed class JobData { }

        /// <summary>
        ///     The job rendered by HcpRenderProcess.
        /// </summary>
        public sealed class HcpRenderJob { }

        /// <summary>
        ///     The job's JobInfo, saved as JSON.
        /// </summary>
        public sealed class JobMetadata { }

        public static readonly IReadOnlyDictionary<Type, string> jobItemSuffixes = new Dictionary<Type, string>
        {
            { typeof(JobData), ".prn" },
            { typeof(HcpRenderJob), ".hcprender" },
            { typeof(JobMetadata), ".json" },
        };
    }
}
