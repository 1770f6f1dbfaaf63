/*
 * Extends ICommonConfiguration with ports, timeouts, UI launch, printer and location settings,
 * plus the ConfigurationChanged hook. Every property is resolved by ConfigurationKeyAttribute.
 */
using System;
using System.ComponentModel;
using Configuration.Attributes;

namespace Configuration
{
    public interface IConfiguration : ICommonConfiguration, IConfigurationChangeNotifier
    {
        /// <summary>
        /// With no arguments the attribute makes the property required, not overridable and without
        /// a default. A missing value forces remote loading, and local values are ignored.
        /// </summary>
        [ConfigurationKey]
        Resolution PreviewResolution { get; }

        /// <summary>
        /// Not overridable, so a local value is never used and only the remote value or this
        /// default applies. The same holds for the next two properties.
        /// </summary>
        [ConfigurationKey(DefaultValue = false)]
        bool OfflinePrintEnabled { get; }

        [ConfigurationKey(DefaultValue = 10)]
        int MaximumOfflinePrinters { get; }

        [ConfigurationKey(DefaultValue = "lastUsedPrinters.json")]
        string LastUsedPrintersFileName { get; }

        [ConfigurationKey(DefaultValue = 5555, IsOverridable = true)]
        int ControllerPort { get; }

        /// <summary>
        /// The explicit key differs from the property name, so GetKey's derived name is not used.
        /// </summary>
        [ConfigurationKey(Key = "restApiListenerPort", DefaultValue = 5566, IsOverridable = true)]
        int ControllerHttpRestApiPort { get; }

        [ConfigurationKey(IsOverridable = true, DefaultValue = true)]
        bool ServerDiscoveryEnabled { get; }

        /// <summary>
        /// TimeSpan.Parse reads this as one minute.
        /// </summary>
        [ConfigurationKey(IsOverridable = true, DefaultValue = "0:1:0")]
        TimeSpan ConnectionLostTimeout { get; }

        /// <summary>
        /// Seconds in the key makes "40" forty seconds.
        /// </summary>
        [ConfigurationKey(Key = "uiLaunchAttemptTimeoutSeconds", IsOverridable = true, DefaultValue = "40")]
        TimeSpan UiLaunchAttemptTimeout { get; }

        [ConfigurationKey(Key = "uiLaunchAttempts", IsOverridable = true, DefaultValue = 3)]
        int UiLaunchAttempts { get; }

        [ConfigurationKey(Key = "uiLaunchCheckInterval", IsOverridable = true, DefaultValue = -1)]
        int UiLaunchCheckInterval { get; }

        [ConfigurationKey(DefaultValue = 5558, IsOverridable = true)]
        int DesktopInterfacePort { get; }

        [ConfigurationKey(DefaultValue = "TorleTec Printer Driver PCL", IsOverridable = true)]
        string PrintDriverName { get; }

		[ConfigurationKey(DefaultValue = Brand.TorleTec, IsOverridable = true)]
		Brand Brand { get; }

        [ConfigurationKey(DefaultValue = "https://{0}:9443/end-user/ui", IsOverridable = true)]
        string EndUserInterfaceUrlTemplate { get; }

        /// <summary>
        /// The default is an empty array, not null, so a missing value never triggers remote
        /// loading.
        /// </summary>
        [ConfigurationKey(IsOverridable = true, DefaultValue = new string[] { })]
        string[] ServerSpoolerAddresses { get; }

        [ConfigurationKey(DefaultValue = true, IsOverridable = true)]
        bool UpdateLocations { get; }

        [ConfigurationKey(IsOverridable = true, DefaultValue = 5)]
        int NumberOfRetriesInCommunication { get; }

        /// <summary>
        /// Not overridable, so only the remote value or false applies; the same holds for the next
        /// key.
        /// </summary>
        [ConfigurationKey(Key = "allowJobDeliveryCancellation", IsOverridable = false, DefaultValue = false)]
        bool AllowJobDeliveryCancellation { get; }

        [ConfigurationKey(Key = "allowJobDeliveryProgress", IsOverridable = false, DefaultValue = false)]
        bool AllowJobDeliveryProgress { get; }

        [ConfigurationKey(DefaultValue = true, IsOverridable = true)]
        bool BackupLocationsOnLoad { get; }

        [ConfigurationKey(Key = "whoamiLocation", DefaultValue = @"C:\Windows\System32\whoami.exe", IsOverridable = true)]
        string WhoAmILocation { get; }
    }
}
