/*
 * Authentication methods; strings such as DOMAIN_USERNAME reach these members through ParseEnum.
 */
namespace Configuration
{
	public enum AuthenticationType
	{
		DomainUsername = 0,
		UsernameAndPassword = 1,
		StoredUsername = 2,
		Username = 3,
		Card = 4,
		Pin = 5
	}
}
