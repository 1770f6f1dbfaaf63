/*
 * Certificate sources. The EnumMember names are ParseEnum's fallback strings, e.g.
 * windowscertstore for WindowsCertificationStore.
 */
namespace Configuration
{
	using System.Runtime.Serialization;

	public enum CertificateSource
	{
		[EnumMember(Value = "windowscertstore")]
		WindowsCertificationStore = 0,
		[EnumMember(Value = "filesystem")]
		FileSystem = 1,
		[EnumMember(Value = "default")]
		Default = 2
	}
}
