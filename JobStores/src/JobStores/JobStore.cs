/*
 * Create opens an asynchronous stream in the store folder for a job's data. Save writes the
 * JobInfo as JSON into a receiving subfolder and only then moves it beside the data. GetStoredJobs
 * reads only the metadata files in the store folder, so a job is recovered only after its Save has
 * finished the move. HasAvailableDiskSpace remembers its last answer in a field and uses that
 * answer to choose which of two configured thresholds the free space is compared against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using Logging;
using Newtonsoft.Json;
using NLog;
using static Contracts.JobSuffixes;

namespace JobStores
{
    /// <summary>
    ///     Receives a job's data into the job store folder as <c>&lt;jobId&gt;</c> with the JobData suffix; on save its
    ///     JobInfo is written as JSON in the receiving folder and moved beside it.
    /// </summary>
    public class JobStore : IJobStore
    {
        private const long megabyte = 1024 * 1024;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IJobStoreConfiguration configuration;

        private bool diskSpaceAvailable = true;

        public JobStore(IJobStoreConfiguration configuration)
        {
            this.configuration = configuration;
            // Making the folder here lets Save write into it without checking; CreateDirectory
            // does nothing when the folder exists and also creates missing parent folders.
            Directory.CreateDirectory(ReceivingPath);
        }

        private string ReceivingPath => Path.Combine(configuration.Path, configuration.ReceivingFolder);

        /// <summary>
        /// The file name is the jobId followed by the suffix that the shared table maps to the item
        /// type.
        /// </summary>
        private static string ItemPath<TItem>(string folder, Guid jobId) => Path.Combine(folder, jobId + jobItemSuffixes[typeof(TItem)]);

        public Stream Create(Guid jobId)
        {
            // FileMode.Create truncates any file of the same name; FileShare.Read lets others read
            // it while it is being written.
            return new FileStream(ItemPath<JobData>(configuration.Path, jobId), FileMode.Create, FileAccess.Write, FileShare.Read,
                configuration.BufferSize, FileOptions.Asynchronous);
        }

        public async Task Save(Guid jobId, JobInfo jobInfo)
        {
            // The JobInfo is written in the receiving folder and then moved: a job is stored once its JobInfo is there.
            string receivedMetadata = ItemPath<JobMetadata>(ReceivingPath, jobId);
            using (var writer = new StreamWriter(receivedMetadata))
            {
                await writer.WriteAsync(JsonConvert.SerializeObject(jobInfo)).ConfigureAwait(false);
            }
            // The move runs after the writer is disposed, so the file is complete and closed;
            // File.Move throws if the target already exists.
            File.Move(receivedMetadata, ItemPath<JobMetadata>(configuration.Path, jobId));
            logger.Debug($"Job [{jobId}] saved to job store [{configuration.Path}].");
        }

        public bool HasAvailableDiskSpace()
        {
            // Free bytes are cut down to whole megabytes, so 1.9 MB free counts as 1.
            long freeSpace = new DriveInfo(Path.GetFullPath(configuration.Path)).AvailableFreeSpace / megabyte;
            // MinimumDiskSpaceRequired applies while reception runs and
            // MinimumDiskSpaceRequiredToResumeReception once it has paused, so a higher resume
            // limit keeps the state from flipping back and forth.
            long required = diskSpaceAvailable ? configuration.MinimumDiskSpaceRequired : configuration.MinimumDiskSpaceRequiredToResumeReception;
            bool available = freeSpace >= required;
            // The change is logged only when the answer differs from the previous call.
            if (available != diskSpaceAvailable)
            {
                var logEvent = available ? LogEvents.DiskSpaceAvailable : LogEvents.DiskSpaceNotAvailable;
                logger.Log(available ? LogLevel.Info : LogLevel.Warn, $"Free disk space [{freeSpace} MB] for the job store, required [{required} MB]: reception {(available ? "resumes" : "pauses")}. [{logEvent}]");
                diskSpaceAvailable = available;
            }

            return available;
        }

        public IEnumerable<JobInfo> GetStoredJobs()
        {
            // Only the store folder itself is searched, so metadata still in the receiving
            // subfolder is skipped; ToList reads every file at once, and one bad file makes the
            // whole call throw.
            return Directory.GetFiles(configuration.Path, "*" + jobItemSuffixes[typeof(JobMetadata)])
                .Select(path => JsonConvert.DeserializeObject<JobInfo>(File.ReadAllText(path)))
                .ToList();
        }
    }
}
