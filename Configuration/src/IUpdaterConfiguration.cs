using Configuration.Attributes;
using System;

namespace Configuration
{
    public interface IUpdaterConfiguration : IConfigurationChangeNotifier
    {
        #region Spooler
        /// <summary>
        /// determine whether updates from QMS are enabled for ATMDistMaintenance
        /// </summary>
        [ConfigurationKey(Key = "automaticUpdatesEnabled", DefaultValue = false, IsOverridable = true)]
        bool Enabled { get; }

        /// <summary>
        /// The number of minutes that the updatercheck will wait before it will check to see if it can update ATMDistMaintenance
        /// </summary>
        [ConfigurationKey(Key = "spoolerUpdateCheckIntervalInMinutes", DefaultValue = "4", IsOverridable = true)]
        TimeSpan HeartBeatInterval { get; }
        #endregion Spooler

        #region IMS

        /// <summary>
        /// The communication port between SOM and IMS
        /// </summary>
        [ConfigurationKey(Key = "imsCommunicationPort", DefaultValue = "7348", IsOverridable = true)]
        int Port { get; }
        #endregion IMS
    }
}
