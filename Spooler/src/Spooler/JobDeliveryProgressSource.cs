/*
 * Holds one job's cancellation source, its fixed total size and a running count of transferred
 * bytes that several threads may add to at once. Interlocked keeps that count exact without a
 * lock. GetJobDeliveryProgress copies the count, the total and the cancel flag into a new
 * snapshot. Dispose releases the cancellation source.
 */
using Common;

using System.Threading;

namespace Spooler {

  /// <summary>
  ///   Tracks one job's delivery: its cancellation and the bytes transferred of its total size.
  /// </summary>
  public class JobDeliveryProgressSource : IJobDeliveryProgressSource {

    private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

    private readonly long totalSize;

    private long transferredSize;

    public JobDeliveryProgressSource(long totalSize) {
      this.totalSize = totalSize;
    }

    public bool IsCancellationRequested => this.cancellation.IsCancellationRequested;

    public CancellationToken CancellationToken => this.cancellation.Token;

    public void ThrowIfCancellationRequested() {
      this.cancellation.Token.ThrowIfCancellationRequested();
    }

    public long AddToTransferredSize(long bytesToAdd) {
      // Returns the count after adding; for example 100 plus 50 gives 150, and a negative value
      // lowers it.
      return Interlocked.Add(ref this.transferredSize, bytesToAdd);
    }

    public void Cancel() {
      this.cancellation.Cancel();
    }

    public JobDeliveryProgressDto GetJobDeliveryProgress() {
      return new JobDeliveryProgressDto {
        TotalSize = this.totalSize,
        TransferredSize = Interlocked.Read(ref this.transferredSize),
        IsCancelled = this.cancellation.IsCancellationRequested
      };
    }

    public void Dispose() {
      this.cancellation.Dispose();
    }

  }

}
