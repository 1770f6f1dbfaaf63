/*
 * Copies a stored print job into a temporary file, runs an external rendering executable on it,
 * and passes the rendered file on to the base job modification. Modify records the job id and both
 * temporary paths in fields, and Dispose later uses those fields to delete the files. Dispose only
 * has paths to delete if Modify has run first. If the delivery's cancellation token fires first,
 * the rendering process is killed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Common;
using Configuration;
using Contracts;
using JobStores;
using Microsoft.VisualStudio.Threading;
using Performance;
using static Common.ExternalProcess;
using static Contracts.JobSuffixes;

namespace JobModifier
{
	public class JobModifierHcprender : JobModifier
	{
		private readonly IJobStore jobStore;
		private bool disposedValue;
		/// <summary>
		/// Set by Modify; used to name the temporary files and in every log message.
		/// </summary>
		private Guid jobId;
		private string tempStoreJobDataPath;
		private string tempStoreJobOutPath;

		public JobModifierHcprender(
			IDeliveryConfiguration deliveryConfiguration,
			IHeaderModifier headerModifier,
			IXcptModifier xcptModifier,
			IJobStore jobStore,
			IJobDeliveryProgressSource jobDeliveryProgressSource,
			IPerformance performance
		) : base(
			deliveryConfiguration,
			headerModifier,
			xcptModifier,
			jobDeliveryProgressSource,
			performance
		)
		{
			this.jobStore = jobStore;
		}

		~JobModifierHcprender()
		{
			Dispose(false);
		}

		public override async Task Modify(PrintRequest request, Stream jobData, Func<byte[], Task> writeOutput)
		{
			this.jobId = request.PrintJob.JobGuid;
			var assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
			var tempStorePath = Path.GetTempPath();

			using (var stream = OpenJobStore())
			{
				// Both files sit in the system temp directory and differ only by the suffix looked
				// up for each job item type.
				tempStoreJobDataPath = Path.Combine(tempStorePath, this.jobId + jobItemSuffixes[typeof(JobData)]);
				tempStoreJobOutPath = Path.Combine(tempStorePath, this.jobId + jobItemSuffixes[typeof(HcpRenderJob)]);
				// File.Create overwrites any existing file with the same job id.
				using (var jobPathStream = File.Create(tempStoreJobDataPath))
				{
					await CopyStreamAsync(stream, jobPathStream).ConfigureAwait(false);
				}
			}

			var processPath =
				Path.Combine(assemblyPath, $"HcpRenderProcess.exe");
			// The renderer receives the job id, the temp directory and the printer vendor,
			// separated by spaces, rather than full file paths. The directory is quoted because it
			// may contain spaces.
			await RunExternalProcessAsync(processPath,
				$"{this.jobId} {JobModifierLibrenderer.QuoteArgument(tempStorePath)} {request.Printer.Vendor}").ConfigureAwait(false);
			using (var jobOutStream = File.Open(tempStoreJobOutPath, FileMode.Open))
			{
				// The base modification reads the rendered output file instead of the stream
				// passed in as jobData.
				await base.Modify(request, jobOutStream, writeOutput).ConfigureAwait(false);
			}
		}

		private Stream OpenJobStore()
		{
			try
			{
				return jobStore.Open(this.jobId);
			}
			catch (Exception ex)
			{
				logger.Error(ex, $"Failed to open the job store for job id {this.jobId}.");
				throw;
			}
		}

		private async Task CopyStreamAsync(Stream source, Stream destination)
		{
			try
			{
				await source.CopyToAsync(destination);
			}
			catch (Exception ex)
			{
				logger.Error(ex, $"Failed to copy the stream to the job path stream for job id {this.jobId}.");
				throw;
			}
		}

		private async Task RunExternalProcessAsync(string path, string arguments)
		{
			try
			{
				var rendering = Run(path, arguments);
				// A false result here leads to killing the process and logging a cancellation.
				if (!await rendering.Executing.Before(jobDeliveryProgressSource.CancellationToken.WaitHandle.ToTask())
					    .ConfigureAwait(false))
				{
					rendering.Process.Kill();
					logger.Debug($"Preview rendering for [{this.jobId}] was cancelled.");
				}

				// Reading Result blocks until execution has finished, so this check also runs
				// after a kill.
				if (!rendering.Executing.Result.IsSuccess)
				{
					throw new ApplicationException($"Failed to process job [{this.jobId}].");
				}
			}
			catch (IOException ex)
			{
				logger.Error(ex, $"Job [{this.jobId}] modification failed [{ex.Message}].");
				throw;
			}
		}

		public override void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					GC.SuppressFinalize(this);
				}

				logger.Debug(
					$"Called dispose for job [{this.jobId}]. Will delete temp files [{tempStoreJobDataPath}, {tempStoreJobOutPath}] now.");
				// Each deletion runs on the thread pool, and Dispose returns without waiting for
				// it.
				DeleteTempFileAsync(tempStoreJobDataPath);
				DeleteTempFileAsync(tempStoreJobOutPath);
				disposedValue = true;
			}

			base.Dispose();
		}

		private async Task DeleteTempFileAsync(string filePath)
		{
			// A null or empty path means Modify never assigned it.
			if (!string.IsNullOrEmpty(filePath))
			{
				try
				{
					await Task.Run(() => { File.Delete(filePath); }).ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					logger.Error(ex,
						$"Failed to delete temporary file ({filePath}) for job ({this.jobId}) with exception: {ex.Message}.");
				}
			}
		}
	}
}
