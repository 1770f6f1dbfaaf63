/*
 * Immutable ticket text with a Wrapped flag; IsEmpty is true when the text is null or empty.
 */
namespace Common
{
	public class XcptInJob
	{
		public bool IsEmpty => string.IsNullOrEmpty(Xcpt);

		public readonly string Xcpt;

		public readonly bool Wrapped;

		public XcptInJob(string xcpt, bool wrapped)
		{
			Xcpt = xcpt;
			Wrapped = wrapped;
		}
	}
}
