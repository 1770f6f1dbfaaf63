/*
 * Renders a print job with an external helper executable, then passes the rendered file, not the
 * incoming stream, to the base job modification, which writes the output. The job's store
 * container is resolved from the job id. It is both passed to the helper and searched for the
 * rendered file. Rendering races the delivery's cancellation token, and an unsuccessful rendering
 * result aborts the delivery with an exception.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Configuration;
using Common;
using JobStores;
using NLog;
using Performance;
using static Contracts.JobSuffixes;
using Contracts;

namespace JobModifier
{    
    public class JobModifierLibrenderer : JobModifier
    {
        private readonly IJobStore jobStore;

        public JobModifierLibrenderer(IDeliveryConfiguration deliveryConfiguration, IHeaderModifier headerModifier, IXcptModifier xcptModifier, IJobStore jobStore, IJobDeliveryProgressSource jobDeliveryProgressSource, IPerformance performance)
        : base(deliveryConfiguration, headerModifier, xcptModifier, jobDeliveryProgressSource, performance)
        {
            this.jobStore = jobStore;
        }

        public override async Task Modify(PrintRequest request, Stream jobData, Func<byte[], Task> writeOutput)
        {
            var jobId = request.PrintJob.JobGuid;
            var currentAssemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)??"";
            // The store path is combined with the parent of the assembly's directory, so job
            // stores sit one level above the executable.
            var jobContainer = Path.Combine(Directory.GetParent(currentAssemblyLocation)!.FullName, jobStore.GetPathToJobStoreContainingJob(jobId));
            var renderedJobPath = Path.Combine(jobContainer, jobId + jobItemSuffixes[typeof(HcpRenderJob)]);
            var programFileName = Path.Combine(currentAssemblyLocation, "HcpRenderProcess.exe");
            try
            {                
                // The helper gets the job id, the container and the printer vendor. The last two
                // are quoted because paths and names may contain spaces.
                var rendering = Common.ExternalProcess.Run(
                    programFileName,
                    $"{jobId} {QuoteArgument(jobContainer)} {QuoteArgument(Convert.ToString(request.Printer.Vendor))}");
                // A false result from Before is treated as cancellation: the helper is killed, and
                // its result is still checked below.
                if (!await rendering.Executing.Before(jobDeliveryProgressSource.CancellationToken.WaitHandle.ToTask()).ConfigureAwait(false))
                {
                    rendering.Process.Kill();
                    logger.Debug($"Preview rendering for [{jobId}] was cancelled.");
                }                
                if (!rendering.Executing.Result.IsSuccess)
                {
                    throw new ApplicationException($"Failed to process job [{jobId}].");
                }
            }
            catch (IOException e)
            {
                logger.Error(e, $"Job [{jobId}] modification failed [{e.Message}].");
                throw;
            }
            using (FileStream sourceStream = File.Open(renderedJobPath, FileMode.Open))
            {
                // Write the result
                await base.Modify(request, sourceStream, writeOutput);
            }
        }

        internal static string QuoteArgument(string value)
        {
            var escaped = (value ?? "").Replace("\"", "\\\"");
            // Doubling a trailing backslash keeps it from escaping the closing quote, so C:\out\
            // becomes "C:\out\\".
            if (escaped.EndsWith("\\"))
            {
                escaped += "\\";
            }
            return "\"" + escaped + "\"";
        }
    }
}
