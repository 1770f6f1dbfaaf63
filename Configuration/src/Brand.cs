/*
 * Brand choices; IConfiguration.Brand defaults to the member with value 0.
 */
namespace Configuration
{
	public enum Brand
	{
		TorleTec = 0,
		KM = 1
	}
}
