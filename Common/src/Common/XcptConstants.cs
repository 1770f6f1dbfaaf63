/*
 * Text markers for finding an XML job ticket in job data, from its "<?xml" opening to "</xpif>",
 * plus its PJL line prefix and a minimal ticket with empty template attributes.
 */
namespace Common
{
	public class XcptConstants
	{
		public const string EndTag = "</xpif>";

		public const string PjlPrefix = "@PJL XCPT";

		public const string FirstTag = "<?xml";

		public const string BasicXcpt = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><!DOCTYPE xpif SYSTEM \"xpif-v02052.dtd\"><xpif version = \"1.0\" cpss-version=\"2.05\" xml:lang=\"en\"><job-template-attributes /></xpif>";
	}
}
