/*
 * Numeric ids for the two file triggers: 0 for a service restart and 1 for an update.
 */
namespace Common
{
	public enum FileTriggerId
	{
		RestartService = 0,
		Update = 1,
	}
}
