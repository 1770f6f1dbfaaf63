using System.IO;

namespace Contracts
{
    /// <summary>
    ///     A job being received: its JobInfo and the stream its data is written to.
    /// </summary>
    public class Job
    {
        public readonly JobInfo JobInfo;

        public readonly Stream Data;

        public Job(JobInfo jobInfo, Stream data)
        {
            JobInfo = jobInfo;
            Data = data;
        }
    }
}
