/*
 * The state of one job's delivery as a progress tracker reports it: the total size, the bytes
 * transferred so far and whether the delivery was cancelled.
 */
namespace Common
{
	public class JobDeliveryProgressDto
	{
		public long TotalSize { get; set; }

		public long TransferredSize { get; set; }

		public bool IsCancelled { get; set; }
	}
}
