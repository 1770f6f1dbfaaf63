/*
 * Stores configuration as string pairs and is passed to InitializeRemoteConfiguration with the
 * remote provider.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Configuration
{
	public interface IConfigurationPersistence
	{
		bool IsConfigurationPersisted();

		Dictionary<string, string> LoadPersistedConfiguration();

		Task PersistConfiguration(Dictionary<string, string> configuration);
	}
}
