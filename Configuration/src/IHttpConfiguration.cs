/*
 * HTTP client settings layered on ICommonConfiguration. Every key is set explicitly, some starting
 * with a capital letter, unlike the names GetKey derives.
 */
using System;
using System.Net;
using Configuration.Attributes;

namespace Configuration
{
	public interface IHttpConfiguration : ICommonConfiguration, IConfigurationChangeNotifier
	{
		/// <summary>
		/// "0:10:0" is ten minutes; the key names no unit, so TimeSpan.Parse reads it.
		/// </summary>
		[ConfigurationKey(Key = "HttpRequestTimeout", DefaultValue = "0:10:0", IsOverridable = true)]
		TimeSpan Timeout { get; }

		[ConfigurationKey(Key = "HttpCompression", DefaultValue = true, IsOverridable = true)]
		bool Compression { get; }

		[ConfigurationKey(Key = "MaxHttpConnections", DefaultValue = 100, IsOverridable = true)]
		int MaxConnections { get; }

		[ConfigurationKey(Key = "SecureHttp", DefaultValue = true, IsOverridable = true)]
		bool Secure { get; }

		/// <summary>
		/// Uses the same key as SecurityProtocolsHelper.HttpsSecurityProtocolsKeyName.
		/// </summary>
		[ConfigurationKey(Key = "fspHttpsSecurityProtocols", DefaultValue = "Tls12", IsOverridable = true)]
		SecurityProtocolType HttpSecurityProtocols { get; }

		[ConfigurationKey(DefaultValue = false, IsOverridable = true)]
		bool IgnoreCertificateChainError { get; }
	}
}
