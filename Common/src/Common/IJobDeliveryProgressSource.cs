/*
 * Contract for a disposable per-job progress tracker that combines cancellation with a running
 * count of transferred bytes and reports its state as a JobDeliveryProgressDto.
 */
using System;
using System.Threading;

namespace Common
{
	public interface IJobDeliveryProgressSource : IDisposable
	{
		bool IsCancellationRequested { get; }

		CancellationToken CancellationToken { get; }

		void ThrowIfCancellationRequested();

		long AddToTransferredSize(long bytesToAdd);

		void Cancel();

		JobDeliveryProgressDto GetJobDeliveryProgress();
	}
}
