/*
 * Accepts a server TLS certificate only when the handshake reported no SSL policy errors; any
 * error means rejection, and the rejection is logged with the error flags and the certificate
 * details.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using NLog;

namespace Common
{
	public static class ServerCertificateValidation
	{
		/// <summary>
		/// Validates whether the SSL handshake can be considered successfull based on the policy errors and certificate.
		/// </summary>
		/// <returns>
		/// <c>true</c> if validation was successful; <c>false</c> otherwise.
		/// </returns>
		/// <param name="errors">Ssl policy errors.</param>
		/// <param name="certificate">Certificate.</param>
		public static bool CertificateValidationSucceeded(SslPolicyErrors errors, X509Certificate certificate)
		{
			if (errors == SslPolicyErrors.None)
			{
				return true;
			}

			// ToString(true) gives the verbose certificate text, with subject, issuer and
			// validity, so the log shows which certificate failed and why.
			NLog.LogManager.GetCurrentClassLogger().Error(
				$"Found [{errors}] error(s) while validating server certificate. Certificate details:" + Environment.NewLine +
				certificate.ToString(true));

			return false;
		}
	}
}
