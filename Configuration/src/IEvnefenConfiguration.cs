/*
 * Declares the overridable settings for certificate-based connections: which X509 store and
 * thumbprint to use, whether to check the server certificate's host, and the encryption mode, each
 * with a textual default.
 */
using System.Security.Cryptography.X509Certificates;

using Configuration.Attributes;
using Evnefen;

namespace Configuration
{
    public interface IEvnefenConfiguration
    {
        [ConfigurationKey(IsOverridable = true, DefaultValue = "My")]
        StoreName CertificateStore { get; }

        [ConfigurationKey(IsOverridable = true, DefaultValue = "")]
        string CertificateThumbprint { get; }

        [ConfigurationKey(IsOverridable = true, DefaultValue = "true")]
        bool ValidateServerCertificateHost { get; }

        [ConfigurationKey(IsOverridable = true, DefaultValue = "Plain")]
        Encryption Encryption { get; }
    }
}
