/*
 * Stand-in for SslCertBinding.Net, which binds a certificate of the Windows machine store to an
 * address and port in http.sys. Under Mono, HttpListener takes the certificate of a port from
 * <ApplicationData>/.mono/httplistener/<port>.cer and its private key from <port>.pvk (the
 * address is not looked at), so binding writes these two files from the certificate with that
 * thumbprint in the machine store, and deleting removes them.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Mono.Security.Authenticode;

namespace SslCertBinding.Net
{
    public class CertificateBinding
    {
        public CertificateBinding(string thumbprint, StoreName storeName, IPEndPoint ipPort, Guid appId)
        {
            Thumbprint = thumbprint;
            StoreName = storeName;
            IpPort = ipPort;
        }

        public string Thumbprint { get; }

        public StoreName StoreName { get; }

        public IPEndPoint IpPort { get; }
    }

    public class CertificateBindingConfiguration
    {
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");

        public CertificateBinding[] Query(IPEndPoint ipPort)
        {
            if (!File.Exists(KeyFile(ipPort)) || !File.Exists(CertificateFile(ipPort)))
            {
                return new CertificateBinding[0];
            }

            var certificate = new X509Certificate2(CertificateFile(ipPort));
            return new[] { new CertificateBinding(certificate.Thumbprint, StoreName.My, ipPort, Guid.Empty) };
        }

        public void Bind(CertificateBinding binding)
        {
            var store = new X509Store(binding.StoreName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                var found = store.Certificates.Find(X509FindType.FindByThumbprint, binding.Thumbprint ?? string.Empty, false);
                if (found.Count == 0 || !found[0].HasPrivateKey)
                {
                    throw new CryptographicException($"No certificate with a private key and thumbprint [{binding.Thumbprint}] in the machine store {binding.StoreName}.");
                }

                Directory.CreateDirectory(Folder);
                File.WriteAllBytes(CertificateFile(binding.IpPort), found[0].RawData);
                new PrivateKey { RSA = (RSA)found[0].PrivateKey }.Save(KeyFile(binding.IpPort));
            }
            finally
            {
                store.Close();
            }
        }

        public void Delete(IPEndPoint ipPort)
        {
            File.Delete(CertificateFile(ipPort));
            File.Delete(KeyFile(ipPort));
        }

        private static string CertificateFile(IPEndPoint ipPort) => Path.Combine(Folder, ipPort.Port + ".cer");

        private static string KeyFile(IPEndPoint ipPort) => Path.Combine(Folder, ipPort.Port + ".pvk");
    }
}
