/*
 * Immutable pair of start and end positions marking a ticket within job data.
 */
namespace Common
{
	public class XcptRange
	{
		public readonly int StartPosition;

		public readonly int EndPosition;

		public XcptRange(int startPosition, int endPosition)
		{
			StartPosition = startPosition;
			EndPosition = endPosition;
		}
	}
}
