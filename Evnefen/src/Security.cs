/*
 * Holds the security options for a connection and the certificate checks behind them.
 * SecuritySettings chooses between the plain and symmetric-key protocols and names the local
 * certificate by thumbprint and store. For the local side, Security loads that certificate and its
 * chain from the local machine store. For the remote side, it rebuilds the received chain,
 * optionally matches the host name, and checks that the peer signed a nonce with the certificate's
 * RSA key. Every failed check throws a SecurityException.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Linq;

namespace Evnefen
{
    public class SecuritySettings
    {
        public readonly StoreName CertificateStoreName;

        public readonly bool ValidateServerCertificateHost;

        public readonly string CertificateThumbprint;

        /// <summary>
        /// Message encryption algorithm. By default AES 128 in Galois/Counter mode is used.
        /// </summary>
        public readonly Encryption Encryption;

        internal readonly SecurityProtocol Protocol;

        /// <summary>
        /// Encryption keeps its default, the first member Plain, so ToString prints only "Plain".
        /// </summary>
        public SecuritySettings() => Protocol = SecurityProtocol.plain;

        public SecuritySettings(string certificateThumbprint, StoreName certificateStoreName, bool validateServerCertificateHost, Encryption encryption = Encryption.Aes128)
        {
            CertificateThumbprint = certificateThumbprint;
            CertificateStoreName = certificateStoreName;
            ValidateServerCertificateHost = validateServerCertificateHost;
            Encryption = encryption;
            // Certificate-based settings always select the symmetricKey protocol, even when
            // encryption is Plain.
            Protocol = SecurityProtocol.symmetricKey;
        }

        public override string ToString()
        {
            // Settings with no encryption print only the encryption value.
            if (Encryption == Encryption.Plain)
                return $"{Encryption}";
            return $"{nameof(CertificateThumbprint)} [{CertificateThumbprint}], {nameof(CertificateStoreName)} [{CertificateStoreName}], {nameof(ValidateServerCertificateHost)} [{ValidateServerCertificateHost}], {nameof(Encryption)} [{Encryption}]";
        }
    }

    static class Security
    {
        public static X509Chain GetVerifiedCertificateChain(StoreName storeName, string thumbprint)
        {
            // Only the local machine store is searched, not the current user's.
            var certificateStore = new X509Store(storeName, StoreLocation.LocalMachine);
            certificateStore.Open(OpenFlags.ReadOnly);
            // The false argument also returns certificates that are not valid; validity is decided
            // by the chain build below.
            var certificates = certificateStore.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
            if (certificates.Count == 0)
                throw new SecurityException($"Certificate with thumbprint {thumbprint} not found.");
            var certificate = certificates[0];
            // The private key is required because this certificate signs on the local side.
            if (!certificate.HasPrivateKey)
                throw new SecurityException("Certificate has no private key and cannot perform signatures.");

            // Revocation is not checked here; Build decides on trust and validity only.
            var chain = new X509Chain() {
                ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck }
            };
            if (!chain.Build(certificate))
                throw new SecurityException($"Invalid certificate chain: {String.Join(", ", chain.ChainStatus.Select(s => $"status {s.Status} + : {s.StatusInformation}"))}.");
            
            return chain;
        }

        /// <summary>
        /// certificateChain[0] must be the peer's own certificate, and the rest its issuers. An
        /// empty host skips the name check. Returns the peer's RSA public key once the signature
        /// has been checked.
        /// </summary>
        public static RSACryptoServiceProvider VerifyRemoteCertificateAndSignature(List<byte[]> certificateChain, byte[] nonce, byte[] nonceSignature, string host = "")
        {
            // The cast requires an RSA key; any other key type throws an InvalidCastException.
            var publicKey = ((RSACryptoServiceProvider)VerifyRemoteCertificate(certificateChain, host).PublicKey.Key);
            // The signature must cover exactly the nonce bytes, hashed with SHA-256.
            if (!publicKey.VerifyData(nonce, "SHA256", nonceSignature))
                throw new SecurityException("Invalid nonce signature.");
            return publicKey;
        }

        static X509Certificate2 VerifyRemoteCertificate(List<byte[]> certificateChain, string host)
        {
            var serverCertificate = new X509Certificate2(certificateChain[0]);
            if (!String.IsNullOrEmpty(host))
                VerifyCertificateHost(serverCertificate, host);
            var chain = new X509Chain()
            {
                ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck }
            };
            // Received intermediates are only added as extra candidates; the root must still be
            // trusted by the machine for Build to succeed.
            chain.ChainPolicy.ExtraStore.AddRange(certificateChain.Skip(1).Select(c => new X509Certificate2(c)).ToArray());
            if (!chain.Build(serverCertificate))
                throw new SecurityException($"Invalid certificate chain: {String.Join(", ", chain.ChainStatus.Select(s => $"status {s.Status} + : {s.StatusInformation}"))}.");

            return serverCertificate;
        }

        internal static void VerifyCertificateHost(X509Certificate2 certificate, string host)
        {
            var alternativeName = certificate.Extensions["2.5.29.17"]?.Format(false);
            var subjectName = certificate.SubjectName.Format(false);
            if (alternativeName == null)
                ValidateCommonName(subjectName, host);
            else
                ValidateAlternativeName(alternativeName, host);
        }

        static void ValidateCommonName(string subjectName, string host)
        {
            // The host is escaped so dots match literally. For example, host "api.local" matches
            // subject "CN=api.local, O=Org", case-insensitively.
            var matcher = new Regex(@"\bCN=" + Regex.Escape(host) + @"(,|$)", RegexOptions.IgnoreCase);
            if (!matcher.IsMatch(subjectName))
                throw new SecurityException($"Invalid [{subjectName}] host/IP in certificate's subject name, expected: [{host}].");
        }

        static void ValidateAlternativeName(string alternativeName, string host)
        {
            // Any label before '=' is accepted, so an entry such as "DNS Name=api.local" matches
            // host "api.local", whatever kind of entry it is.
            var matcher = new Regex(@"\b[^=]+=" + Regex.Escape(host) + @"(,|$)", RegexOptions.IgnoreCase);
            if (!matcher.IsMatch(alternativeName))
                throw new SecurityException($"Invalid [{alternativeName}] host/IP in certificate's subject alternative name, expected: [{host}].");
        }
    }
}
