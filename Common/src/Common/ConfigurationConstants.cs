/*
 * Fixed identifiers for the spooler: the configuration ID used for registration and
 * unregistration, and its service name.
 */
namespace Common
{
	public static class ConfigurationConstants
	{
		/// <summary>
		/// ConfigurationId for registration and unregistration
		/// </summary>
		public const string FlexiSpoolerConfigurationId = "FLEXI_SPOOLER";

		public const string FlexiSpoolerServiceName = "TorleTecSQ-FSP";
	}
}
