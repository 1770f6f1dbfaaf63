/*
 * Describes the job store's settings: where jobs are kept and received, optional replication to a
 * shared folder with its credentials, disk-space thresholds and a cleaner schedule. It also
 * inherits the members of ICommonConfiguration and IConfigurationChangeNotifier.
 */
using System;
using System.ComponentModel;
using Configuration.Attributes;

namespace Configuration
{
    public interface IJobStoreConfiguration : ICommonConfiguration, IConfigurationChangeNotifier
    {
        [ConfigurationKey]
        string SpoolerCleanerSchedule { get; }

        [ConfigurationKey(IsOverridable = true, DefaultValue = JobReplication.None)]
        JobReplication JobReplication { get; }

        /// <summary>
        /// Optional because IsRequired is false; StringToCredentials builds the Credentials object
        /// from the stored text.
        /// </summary>
        [ConfigurationKey(IsRequired = false, IsOverridable = true)]
        [TypeConverter(typeof(StringToCredentials))]
        Credentials ReplicationSharedFolderCredentials { get; }

        [ConfigurationKey(IsRequired = false, IsOverridable = true)]
        [TypeConverter(typeof(StringToSystemPath))]
        string ReplicationSharedFolder { get; }

        /// <summary>
        /// Read from the key jobStorePath rather than the property name; StringToSystemPath
        /// converts the text, default JobStore, into a path.
        /// </summary>
        [ConfigurationKey(Key = "jobStorePath", IsOverridable = true, DefaultValue = "JobStore")]
        [TypeConverter(typeof(StringToSystemPath))]
        string Path { get; }

        [ConfigurationKey(DefaultValue = "receiving")]
        string ReceivingFolder { get; }

        [ConfigurationKey(Key = "minimumDiskSpaceRequired", IsOverridable = true, DefaultValue = 500L)]
        long MinimumDiskSpaceRequired { get; }

        /// <summary>
        /// Its default of 750 is higher than the 500 declared for MinimumDiskSpaceRequired.
        /// </summary>
        [ConfigurationKey(Key = "minimumDiskSpaceRequiredToResumeReception", IsOverridable = true, DefaultValue = 750L)]
        long MinimumDiskSpaceRequiredToResumeReception { get; }

        [ConfigurationKey(Key = "diskSpaceCheckIntervalInSeconds", IsOverridable = true, DefaultValue = "900")]
        TimeSpan DiskSpaceCheckIntervalInSeconds { get; }
    }

    /// <summary>
    /// None is the default used by the JobReplication property above.
    /// </summary>
    public enum JobReplication
    {
        None,
        SharedFolder
    }
}
