/*
 * Delivery settings for raw, LPR and IPP printing, retries and job sizing, layered on
 * ICommonConfiguration. Each getter goes through ConfigurationKeyAttribute.
 */
using System;
using System.ComponentModel;
using Configuration.Attributes;

namespace Configuration
{
	public interface IDeliveryConfiguration : ICommonConfiguration, IConfigurationChangeNotifier
	{
		[ConfigurationKey(DefaultValue = 0, IsOverridable = true)]
		int RawPrinterConnectionLingerTimeout { get; }

		[ConfigurationKey(DefaultValue = 30000, IsOverridable = true)]
		int LprPrinterConnectionTimeout { get; }

		[ConfigurationKey(DefaultValue = 0, IsOverridable = true)]
		int LprPrinterConnectionLingerTimeout { get; }

		[ConfigurationKey(DefaultValue = false, IsOverridable = true)]
		bool LprWaitForPrinterResponse { get; }

		/// <summary>
		/// The Seconds suffix names the unit, but the property is an int holding the raw count; the
		/// same holds for the next key.
		/// </summary>
		[ConfigurationKey(Key = "ippPrinterConnectionTimeoutSeconds", DefaultValue = 120, IsOverridable = true)]
		int IppPrinterConnectionTimeout { get; }

		[ConfigurationKey(Key = "ippPrinterResponseTimeoutSeconds", DefaultValue = 300, IsOverridable = true)]
		int IppPrinterResponseTimeout { get; }

		/// <summary>
		/// The Seconds suffix makes "5" five seconds. The next two keys follow the same rule, so
		/// 86400 is one day.
		/// </summary>
		[ConfigurationKey(Key = "ippPrintMonitoringIntervalSeconds", DefaultValue = "5", IsOverridable = true)]
		TimeSpan IppPrintMonitoringInterval { get; }

		[ConfigurationKey(Key = "ippPrintMonitoringTimeoutSeconds", DefaultValue = "86400", IsOverridable = true)]
		TimeSpan IppPrintMonitoringTimeout { get; }

		[ConfigurationKey(Key = "ippCancelStoppedJobIntervalSeconds", DefaultValue = "300", IsOverridable = true)]
		TimeSpan IppCancelStoppedJobInterval { get; }

		/// <summary>
		/// Required, not overridable and without a default, so only a remote value satisfies it. If
		/// the key is missing, reading it forces remote loading and then throws.
		/// </summary>
		[ConfigurationKey(Key = "internalLdapReplaceAtChar")]
		string LdapAtCharReplacement { get; }

		[ConfigurationKey(DefaultValue = "1.1", IsOverridable = true)]
		string IppVersion { get; }

		/// <summary>
		/// IsRequired false changes nothing here, because a default is set and the remote wait only
		/// runs when DefaultValue is null.
		/// </summary>
		[ConfigurationKey(IsRequired = false, DefaultValue = true, IsOverridable = true)]
		bool IgnoreIppsMfdCertificateErrors { get; }

		[ConfigurationKey(DefaultValue = false, IsOverridable = true)]
		bool RemovePjlDminfoForHp { get; set; }

		[ConfigurationKey(Key = "directPrintRetryTimeoutSeconds", DefaultValue = "15", IsOverridable = true)]
		TimeSpan DirectPrintRetryTimeout { get; set; }

		[ConfigurationKey(DefaultValue = 12, IsOverridable = true)]
		int DirectPrintRetryAttempts { get; set; }

		[ConfigurationKey(Key = "securePrintDeliveryTimeoutSeconds", DefaultValue = "10", IsOverridable = true)]
		TimeSpan SecurePrintDeliveryTimeout { get; }

		[ConfigurationKey(DefaultValue = 10, IsOverridable = true)]
		int SecurePrintRetryAttempts { get; }

		[ConfigurationKey(DefaultValue = "", IsOverridable = true)]
		string OverrideDeliveryUrlTo { get; set; }

		[ConfigurationKey(DefaultValue = false, IsOverridable = true)]
		bool CalculateJobSizeBeforeDelivery { get; set; }

		/// <summary>
		/// 1200 seconds is twenty minutes.
		/// </summary>
		[ConfigurationKey(Key = "calculateJobSizeBeforeDeliveryTimeoutSeconds", DefaultValue = "1200", IsOverridable = true)]
		TimeSpan CalculateJobSizeBeforeDeliveryTimeout { get; set; }
	}
}
