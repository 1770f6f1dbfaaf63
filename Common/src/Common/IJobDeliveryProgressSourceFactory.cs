/*
 * Creates progress trackers for a given total size and takes them back through Release.
 */
namespace Common
{
	public interface IJobDeliveryProgressSourceFactory
	{
		IJobDeliveryProgressSource Create(long totalSize);

		void Release(IJobDeliveryProgressSource source);
	}
}
