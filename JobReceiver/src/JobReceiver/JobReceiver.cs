/*
 * Copies any given user name cache into its own dictionary, starts the listener with ProcessJob as
 * its callback, then starts the HTTP server, and reports success only when both started.
 * ProcessJob waits for a job's JobInfo and then its size, and counts the job as stored only when
 * both are present. RunJobRecovery feeds each stored JobInfo through the same method using already
 * finished tasks. StopProcessingJobs only logs and hands back the same cache instance, and
 * StopReceivingJobs waits for the listener and the server together.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Contracts;
using JobStores;
using NLog;

namespace JobReceiver
{
    /// <summary>
    ///     Starts and stops the job listener and the HTTP server; each job received, or stored by an earlier run,
    ///     goes to the job processing.
    /// </summary>
    public class JobReceiver : IJobReceiver
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IHttpServer httpServer;

        private readonly IJobListener jobListener;

        private readonly IJobStore jobStore;

        private readonly Dictionary<string, string> userNameCache = new Dictionary<string, string>();

        public JobReceiver(IHttpServer httpServer, IJobListener jobListener, IJobStore jobStore)
        {
            this.httpServer = httpServer;
            this.jobListener = jobListener;
            this.jobStore = jobStore;
        }

        public bool Start(string uiPath, Dictionary<string, string> userNameCache)
        {
            if (userNameCache != null)
            {
                foreach (var userName in userNameCache)
                {
                    // Entries passed in overwrite any existing entry with the same key; a null
                    // cache leaves this one unchanged.
                    this.userNameCache[userName.Key] = userName.Value;
                }
            }

            // Keeping the listener's result first means httpServer.Start still runs when the
            // listener fails, since && would skip its right side.
            bool listening = jobListener.Start(ProcessJob);
            return httpServer.Start() && listening;
        }

        public void RunJobRecovery()
        {
            foreach (JobInfo jobInfo in jobStore.GetStoredJobs())
            {
                logger.Info($"Recovering job [{jobInfo.Id}] stored by an earlier run.");
                // Both tasks are already complete, so ProcessJob finishes at once here and logs
                // any error itself rather than throwing into this loop.
                ProcessJob(new JobProcessing(Task.FromResult(jobInfo), Task.FromResult<long?>(jobInfo.Size), jobInfo.Id));
            }
        }

        private async Task<bool> ProcessJob(JobProcessing processing)
        {
            try
            {
                JobInfo jobInfo = await processing.Initializing.ConfigureAwait(false);
                long? size = await processing.Receiving.ConfigureAwait(false);
                if (jobInfo == null || size == null)
                {
                    logger.Info($"No job was stored, jobId=[{processing.JobId}].");
                    return false;
                }

                logger.Info($"Job stored, jobId=[{jobInfo.Id}], title=[{jobInfo.Title}], queue=[{jobInfo.QueueName}], user=[{jobInfo.SafeQUserName}], size=[{size}].");
                return true;
            }
            catch (Exception e)
            {
                logger.Error(e, $"Job processing failed, jobId=[{processing.JobId}].");
                return false;
            }
        }

        public Dictionary<string, string> StopProcessingJobs(string newUiPath)
        {
            logger.Info("Stopping job processing.");
            return userNameCache;
        }

        public Task StopReceivingJobs()
        {
            logger.Info("Stopping job reception.");
            // Both stops begin at once; the returned task completes when both have, and faults
            // from either come out through WhenAll.
            return Task.WhenAll(jobListener.Stop(), httpServer.Stop());
        }
    }
}
