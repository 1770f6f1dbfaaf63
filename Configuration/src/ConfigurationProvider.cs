/*
 * Holds the merged configuration. Each key, compared ignoring case, maps to a ConfigurationValue
 * pairing the local JSON file's value with the remote controller's value.
 * InitializeLocalConfiguration must run first because it creates the dictionary.
 * InitializeRemoteConfiguration then adds remote values, falling back to the persisted copy when
 * offline, and starts a timer that calls UpdateConfiguration. Remote merges lock the dictionary's
 * SyncRoot, save new downloads through IConfigurationPersistence, re-apply the HTTPS protocol
 * setting and report affected keys through ConfigurationChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Common;
using Contracts;
using Newtonsoft.Json;
using NLog;

namespace Configuration
{
    /// <summary>
    /// Either side may be null. Remote is only ever set from the controller's string values, while
    /// Local holds whatever JSON deserialization produced.
    /// </summary>
    public class ConfigurationValue
    {
        public object Remote { get; set; }
        public object Local { get; set; }

        public bool HasRemote => Remote != null;

        public bool HasLocal => Local != null;
    }

    public class ConfigurationProvider : IConfigurationProvider, IConfigurationChangeNotifier, IDisposable
    {
        private const string spoolerIdKey = "spoolerId";
        private const string defaultUpdateInterval = "0:15:0";
        private const string updateIntervalKey = "configurationUpdateInterval";
        private string configurationPath = "spooler.config";
        private System.Threading.Timer configurationUpdater;
        /// <summary>
        /// Set only after a first download succeeds, so after an offline start a repeated call is
        /// not skipped and tries the controller again.
        /// </summary>
        private bool remoteConfigurationInitialized;
        /// <summary>
        /// Only these keys, matched ignoring case, are reported when ApplyRemoteConfiguration runs.
        /// </summary>
        private static readonly string[] keysThatFirstConfigurationFetchUpdates = {
            "JobReplication",
            "ReplicationSharedFolderCredentials",
            "ReplicationSharedFolder"
        };

        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// ApplyRemoteConfiguration raises this while still holding the dictionary lock, and
        /// UpdateConfiguration raises it after releasing the lock.
        /// </summary>
        public Action<string[]> ConfigurationChanged { get; set; }
        /// <summary>
        /// Null until InitializeLocalConfiguration runs. The SyncRoot casts below rely on it being
        /// the Dictionary built there.
        /// </summary>
        public IDictionary<string, ConfigurationValue> Configuration { get; private set; }
        public Dictionary<string, string> RemoteConfiguration { get; private set; }

        public bool InitializeLocalConfiguration()
        {
            logger.Debug("Initializating configuration.");

            if (!File.Exists(configurationPath))
            {
                // The fallback path is not checked; if it is missing too, File.ReadAllText in
                // GetLocalConfiguration throws.
                configurationPath = "../../" + configurationPath;
            }

            var localConfiguration = GetLocalConfiguration();
            // Two keys in the file differing only in case make ToDictionary throw
            // ArgumentException.
            Configuration = localConfiguration.ToDictionary(x => x.Key, x => new ConfigurationValue { Local = x.Value }, StringComparer.OrdinalIgnoreCase);
            return true;
        }

        private IRemoteConfigurationProvider remoteConfigurationProvider;
        private IConfigurationPersistence configurationPersistence;

        public async Task InitializeRemoteConfiguration(
            IRemoteConfigurationProvider remoteConfigurationProvider,
            IConfigurationPersistence configurationPersistence)
        {
            if (remoteConfigurationInitialized)
            {
                return;
            }

            this.remoteConfigurationProvider = remoteConfigurationProvider;
            this.configurationPersistence = configurationPersistence;

            // Offline when Start fails or the provider reports offline mode. Because of
            // short-circuiting, OfflineMode is read only after a successful Start.
            var offline = !await this.remoteConfigurationProvider.Start().ConfigureAwait(false) ||
                          this.remoteConfigurationProvider.OfflineMode;

            if (!offline)
            {
                offline = !await GetRemoteConfiguration().ConfigureAwait(false);
            }

            if (offline)
            {
                logger.Info("Using persisted configuration: cannot download actual values from controller.");
                var persistedConfiguration = configurationPersistence.LoadPersistedConfiguration();
                if (persistedConfiguration != null)
                {
                    RemoteConfiguration = persistedConfiguration;
                    ApplyRemoteConfiguration();
                }
            }
            // The interval comes from the local value only, which must be a string TimeSpan.Parse
            // accepts. For example, "0:15:0" gives 900000 ms, used as both the first delay and the
            // period.
            var interval = TimeSpan.Parse(Configuration.ContainsKey(updateIntervalKey) ? (string)Configuration[updateIntervalKey].Local : defaultUpdateInterval);
            // The timer fires each tick on schedule without waiting for a running update to
            // finish.
            configurationUpdater = new System.Threading.Timer(async _ =>
                 {
                     await UpdateConfiguration().ConfigureAwait(false);
                 }, null, (int)interval.TotalMilliseconds, (int)interval.TotalMilliseconds);
        }

        /// <summary>
        /// Returns the remote configuration without the sensitive replication values.
        /// </summary>
        public Dictionary<string, string> GetRedactedConfiguration()
        {
            // Copies into a new case-insensitive dictionary, so the removals leave
            // RemoteConfiguration untouched and match any casing. A null remote configuration
            // gives an empty result.
            var result = new Dictionary<string, string>(
                RemoteConfiguration ?? new Dictionary<string, string>(),
                StringComparer.OrdinalIgnoreCase);

            result.Remove("ReplicationSharedFolderCredentials");
            result.Remove("ReplicationSharedFolder");

            return result;
        }

        private Dictionary<string, object> GetLocalConfiguration()
        {
            logger.Debug("Deserializing local configuration.");

            // Doubles every backslash, so C:\data in the file becomes C:\\data in the JSON text
            // and reads back as C:\data.
            var localConfiguration = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(configurationPath).Replace("\\", "\\\\"));

            ValidateSpoolerId(localConfiguration);

            return localConfiguration;
        }

        /// <summary>
        /// Checks whether current configuration containes sepooler id. If not, it creates new and store it in local configuration file.
        /// </summary>
        private void ValidateSpoolerId(Dictionary<string, object> configuration)
        {
            // A missing, empty or non-string id counts as absent.
            if (configuration.ContainsKey(spoolerIdKey) &&
                !string.IsNullOrEmpty(configuration[spoolerIdKey] as string))
            {
                return;
            }

            var spoolerId = Guid.NewGuid().ToString();
            logger.Debug($"Guid is not defined. Generated new one [{spoolerId}].");

            configuration[spoolerIdKey] = spoolerId;

            // The file keeps its backslashes unescaped, as GetLocalConfiguration reads it.
            var localConfiguration = JsonConvert.SerializeObject(configuration, Formatting.Indented).Replace("\\\\", "\\");
            File.WriteAllText(configurationPath, localConfiguration);
        }

        private async Task<bool> GetRemoteConfiguration()
        {
            logger.Info("Requesting remote spooler configuration for the first time.");

            // Assigned before the null check, so a failed download leaves this null until a
            // persisted copy, if any, replaces it.
            RemoteConfiguration = await remoteConfigurationProvider.GetConfiguration().ConfigureAwait(false);

            if (RemoteConfiguration == null)
            {
                return false;
            }

            logger.Info("Remote spooler configuration sucessfully downloaded.");
            ApplyRemoteConfiguration();

            // Saved so a later offline start can load these values.
            await configurationPersistence.PersistConfiguration(RemoteConfiguration).ConfigureAwait(false);

            remoteConfigurationInitialized = true;

            LogConfiguration();

            return true;
        }

        public bool IsConfigurationPersisted()
        {
            return configurationPersistence.IsConfigurationPersisted();
        }

        public Dictionary<string, string> LoadPersistedConfiguration()
        {
            return configurationPersistence.LoadPersistedConfiguration();
        }

        private void ApplyRemoteConfiguration()
        {
            // Uses the same lock object as UpdateConfiguration, so the first merge and timer
            // updates do not interleave.
            lock (((System.Collections.IDictionary)Configuration).SyncRoot)
            {
                var intersectionKeys = new List<string>();
                foreach (var redefinedConfiguration in RemoteConfiguration)
                {
                    if (Configuration.ContainsKey(redefinedConfiguration.Key))
                    {
                        Configuration[redefinedConfiguration.Key].Remote = redefinedConfiguration.Value;
                    }
                    else
                    {
                        Configuration.Add(redefinedConfiguration.Key, new ConfigurationValue { Remote = redefinedConfiguration.Value });
                    }

                    if (keysThatFirstConfigurationFetchUpdates.Contains(redefinedConfiguration.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        intersectionKeys.Add(redefinedConfiguration.Key);
                    }
                }

                // Raised even with an empty array when none of the replication keys arrived.
                ConfigurationChanged?.Invoke(intersectionKeys.ToArray());
            }

            ApplyHttpsSecurity();
        }

        private void ApplyHttpsSecurity()
        {
            // Passes the whole ConfigurationValue to SecurityProtocolsHelper.Parse. Without the
            // key, the process-wide ServicePointManager setting stays unchanged.
            if (Configuration.ContainsKey(SecurityProtocolsHelper.HttpsSecurityProtocolsKeyName))
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolsHelper.Parse(Configuration[SecurityProtocolsHelper.HttpsSecurityProtocolsKeyName]);
            }
        }

        /// <summary>
        /// Logs configuration used to info
        /// </summary>
        /// <param name="intersectionKeys">
        ///     Used to log only differences from previous configuration
        ///     if NULL - loggin all configuration
        ///     else log only intersections
        /// </param>
        private void LogConfiguration(List<string> intersectionKeys = null)
        {
            var configurationLog = "\n[KEY: LOCAL | REMOTE]";
            // List.Contains compares keys case-sensitively, unlike the dictionary itself.
            foreach (var configuration in Configuration.Where(keyValue => intersectionKeys == null || intersectionKeys.Contains(keyValue.Key)).OrderBy(c => c.Key))
            {
                if (configuration.Key.ToLowerInvariant().Contains("replicationsharedfoldercredentials"))
                {
                    configurationLog += "\n[" + configuration.Key + ": " + GetCredentialsForLog(configuration.Value.Local) + " | " + GetCredentialsForLog(configuration.Value.Remote) + "]";
                }
                else
                {
                    configurationLog += $"\n[{configuration.Key}: {configuration.Value.Local ?? "-"} | {configuration.Value.Remote ?? "-"}]";
                }
            }

            logger.Info("FSP configuration:" + configurationLog);
        }

        /// <summary>
        /// Returns credentials in a form fit for logging, with the password hidden.
        /// </summary>
        private string GetCredentialsForLog(object value)
        {
            var credentialsValue = value as string;
            if (string.IsNullOrEmpty(credentialsValue))
            {
                return "-";
            }

            // For example, "svc|secret" is logged as "svc| ******]". A value without '|' appears
            // in full.
            return credentialsValue.Split('|')[0] + "| ******]";
        }

        public async Task UpdateConfiguration()
        {
            if (remoteConfigurationProvider.OfflineMode)
            {
                logger.Debug("Not updating configuration because in offline mode.");
                return;
            }

            logger.Debug("Downloading remote configuration to verify it's relevance.");
            try
            {
                var differencesFound = new List<string>();

                var remoteConfigurationFeed = await remoteConfigurationProvider.GetConfiguration().ConfigureAwait(false);

                if (remoteConfigurationFeed == null)
                {
                    logger.Debug("Unable to update configuration from controller: cannot download.");
                    return;
                }

                // Keys the controller stops sending stay in Configuration with their last Remote
                // value.
                RemoteConfiguration = remoteConfigurationFeed;

                lock (((System.Collections.IDictionary)Configuration).SyncRoot)
                {
                    foreach (var remoteValueKeyPair in RemoteConfiguration)
                    {
                        if (Configuration.ContainsKey(remoteValueKeyPair.Key))
                        {
                            // Compares as strings: "30" against "30" is equal, "30" against "60"
                            // is a change. A key that so far had only a Local value has a null
                            // Remote, so it always counts as changed.
                            if ((string)Configuration[remoteValueKeyPair.Key].Remote != remoteValueKeyPair.Value)
                            {
                                differencesFound.Add(remoteValueKeyPair.Key);
                                Configuration[remoteValueKeyPair.Key].Remote = remoteValueKeyPair.Value;
                            }
                        }
                        else
                        {
                            differencesFound.Add(remoteValueKeyPair.Key);
                            Configuration[remoteValueKeyPair.Key] = new ConfigurationValue { Remote = remoteValueKeyPair.Value };
                        }
                    }
                }

                if (differencesFound.Count > 0)
                {
                    logger.Debug($"Configuration updated. Found [{differencesFound.Count}] differences.");

                    await configurationPersistence.PersistConfiguration(RemoteConfiguration).ConfigureAwait(false);

                    LogConfiguration(differencesFound);
                    ApplyHttpsSecurity();

                    // Reports every changed key, unlike the first merge, which reports only
                    // replication keys.
                    ConfigurationChanged?.Invoke(differencesFound.ToArray());
                }
            }
            catch (Exception e)
            {
                // Also catches failures from persistence, HTTPS setup and ConfigurationChanged
                // handlers, so the next tick still runs.
                logger.Warn($"Unable to automatically download remote configuration due to [{e.Message}].");
            }
        }

        /// <summary>
        /// Unlike Dispose, this also stops the remote provider. Nulling the timer means a later
        /// Dispose leaves it alone.
        /// </summary>
        public void Stop()
        {
            configurationUpdater?.Dispose();
            configurationUpdater = null;
            remoteConfigurationProvider?.Stop();
        }

        public void Dispose()
        {
            configurationUpdater?.Dispose();
        }
    }
}
