/*
 * Holds configuration as ConfigurationValue entries with local and remote parts.
 * ConfigurationKeyAttribute blocks on InitializeRemoteConfiguration when a required key lacks a
 * value.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Configuration
{
	public interface IConfigurationProvider
	{
		IDictionary<string, ConfigurationValue> Configuration { get; }

		Dictionary<string, string> RemoteConfiguration { get; }

		Dictionary<string, string> GetRedactedConfiguration();

		bool InitializeLocalConfiguration();

		Task InitializeRemoteConfiguration(IRemoteConfigurationProvider remoteConfigurationProvider, IConfigurationPersistence configurationPersistence);

		void Stop();

		bool IsConfigurationPersisted();

		Dictionary<string, string> LoadPersistedConfiguration();
	}
}
