/*
 * Turns the fspHttpsSecurityProtocols text into SecurityProtocolType flags and tolerates unknown
 * names.
 */
namespace Configuration
{
	using System;
	using System.Linq;
	using System.Net;
	using NLog;

	internal static class SecurityProtocolsHelper
	{
		public const string HttpsSecurityProtocolsKeyName = "fspHttpsSecurityProtocols";

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		public static SecurityProtocolType Parse(ConfigurationValue value)
		{
			// A local value wins whenever present, regardless of IsOverridable.
			if (!value.HasLocal)
			{
				return Parse(value.Remote as string);
			}
			return Parse(value.Local as string);
		}

		public static SecurityProtocolType Parse(string value)
		{
			SecurityProtocolType result = SecurityProtocolType.SystemDefault;
			// Enum.TryParse already accepts one name, a comma list of names or a number, ignoring
			// case.
			if (Enum.TryParse<SecurityProtocolType>(value, true, out result))
			{
				logger.Debug($"Security protocols parsed as [{result}].");
				return result;
			}
			// The fallback keeps only names the enum knows, so "Tls12, Foo" yields Tls12 with a
			// warning. If no name is recognised, the result is Tls12.
			var knownProtocols = from s in value.Split(new char[1] { ',' })
				select s.Trim().ToLowerInvariant() into s
				where Enum.GetNames(typeof(SecurityProtocolType)).Select((string e) => e.ToLowerInvariant()).Contains(s)
				select new { s = s };
			if (!knownProtocols.Any())
			{
				result = SecurityProtocolType.Tls12;
				logger.Warn($"Security protocols value [{value}] not match any of security protocols, using [{result}].");
				return result;
			}
			foreach (var item in knownProtocols)
			{
				// result is zero after the failed TryParse, so the flags are OR-ed onto nothing.
				result |= (SecurityProtocolType)Enum.Parse(typeof(SecurityProtocolType), item.s, true);
			}
			logger.Warn($"Security protocols value [{value}] is partially corrupted, using parsed value [{result}].");
			return result;
		}
	}
}
