/*
 * Stores the remote configuration dictionary in one file as DES-encrypted JSON bytes and reads it
 * back. Both directions catch and log their own errors. Loading returns null when the file is
 * missing or cannot be read, decrypted or parsed, and a failed save only logs. Callers must
 * therefore treat null as "nothing persisted".
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NLog;

namespace Configuration
{
    public class ConfigurationPersistence : IConfigurationPersistence
    {
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly FileInfo configurationFile;

        public ConfigurationPersistence(FileInfo configurationFile)
        {
            this.configurationFile = configurationFile;
        }

        public bool IsConfigurationPersisted()
        {
            return configurationFile.Exists;
        }

        public Dictionary<string, string> LoadPersistedConfiguration()
        {
            if (!IsConfigurationPersisted())
            {
                logger.Info($"No persisted configuration file [{configurationFile}] found.");
                return null;
            }

            try
            {
                var decryptedConfiguration = DesCryptography.Decrypt(File.ReadAllBytes(configurationFile.FullName));
                // Reverses PersistConfiguration step by step: decrypt first, then parse the JSON
                // into a string dictionary.
                return BinarySerializer.Deserialize<Dictionary<string, string>>(decryptedConfiguration);
            }
            catch (System.Exception e)
            {
                logger.Error(e, $"Could not load persisted configuration from file [{configurationFile}].");
                return null;
            }
        }

        public async Task PersistConfiguration(Dictionary<string, string> configuration)
        {
            try
            {
                logger.Debug($"Persisting configuration to file [{configurationFile}].");
                var serializedConfiguration = BinarySerializer.Serialize(configuration);
                var encryptedConfiguration = DesCryptography.Encrypt(serializedConfiguration);

                // Creates the missing folder first, since FileInfo.Create throws when the
                // directory does not exist.
                if (configurationFile.Directory != null && !configurationFile.Directory.Exists)
                {
                    configurationFile.Directory.Create();
                }

                // Create truncates an existing file, so the previous content is replaced rather
                // than appended to.
                using (var file = configurationFile.Create())
                {
                    await file.WriteAsync(encryptedConfiguration, 0, encryptedConfiguration.Length).ConfigureAwait(false);
                    logger.Debug($"Configuration successfully persisted.");
                }
            }
            catch (System.Exception e)
            {
                logger.Error(e, $"Could not persist configuration to file [{configurationFile}].");
            }
        }
    }
}
