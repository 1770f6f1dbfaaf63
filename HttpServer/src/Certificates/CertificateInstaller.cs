/*
 * Finds or installs the server certificate and reports its thumbprint. The configured
 * CertificateSource picks one of three paths. The Windows store path only searches the configured
 * LocalMachine store. The file system path and the default path load a PFX file and add it to the
 * LocalMachine My store. Every path that fails sets the thumbprint to an empty string and returns
 * false.
 */
namespace HttpServer.Certificates
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Security.Cryptography.X509Certificates;
    using Configuration;
    using NLog;

    /// <summary>
    /// Finding and installing certificate.
    /// </summary>
    internal class CertificateInstaller : ICertificateInstaller
    {
        /// <summary>
        /// The security configuration.
        /// </summary>
        private readonly ISecurityConfiguration configuration;

        /// <summary>
        /// The NLog logger.
        /// </summary>
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The default certificate path.
        /// </summary>
        private readonly string defaultCertificatePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                                                         + @"\Certificates\SafeQ DS Web Server.pfx";

        /// <summary>
        /// Initializes a new instance of the <see cref="CertificateInstaller"/> class.
        /// </summary>
        /// <param name="configuration">
        /// The configuration.
        /// </param>
        public CertificateInstaller(ISecurityConfiguration configuration)
        {
            this.configuration = configuration;
        }

        /// <inheritdoc />
        public bool TryInstallCertificate(out string thumbprint)
        {
            // Each case sets thumbprint and the result; an unrecognized source falls to the
            // default case.
            switch (this.configuration.CertificateSource)
            {
                case CertificateSource.WindowsCertificationStore:
                    this.logger.Debug($"Windows Store certificate source selected. Store:[{this.configuration.CertificateStore}] Identifier:[{this.configuration.CertificateId}]");
                    // For store certificates nothing is installed: the certificate must already be
                    // in the configured store, and only its thumbprint is returned.
                    if (!this.FindCertificate(this.configuration.CertificateStore, out thumbprint))
                    {
                        this.logger.Debug($"Certificate with id [{this.configuration.CertificateId}] does not exist.");
                        return false;
                    }

                    return true;

                case CertificateSource.FileSystem:
                    this.logger.Debug($"File system certificate source selected. File path: [{this.configuration.CertificateFilePath}]");
                    // A missing file is logged as an error and reported as failure.
                    // InstallCertificate is called only for a path that exists at this point.
                    if (!File.Exists(this.configuration.CertificateFilePath))
                    {
                        this.logger.Error($"Specified certificate [{this.configuration.CertificateFilePath}] does not exist.");
                        thumbprint = "";
                        return false;
                    }

                    return this.InstallCertificate(this.configuration.CertificateFilePath, out thumbprint);
                // Default loads the PFX from the Certificates folder beside the executing
                // assembly.
                case CertificateSource.Default:
                    this.logger.Debug("Default certificate store selected in configuration.");
                    return this.InstallCertificate(this.defaultCertificatePath, out thumbprint);
                
                default:
                    thumbprint = "";
                    return false;
            }
        }

        /// <summary>
        /// The find certificate.
        /// </summary>
        private bool FindCertificate(StoreName storeName, out string thumbprint)
        {
            var store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // CertificateId is tried both as a thumbprint and as a subject name. With validOnly
            // false, expired or untrusted certificates match too. Both searches run before Close,
            // while the store is open.
            var certificatesByThumbprint = store.Certificates.Find(X509FindType.FindByThumbprint, this.configuration.CertificateId, false);
            var certificatesBySubjectName = store.Certificates.Find(X509FindType.FindBySubjectName, this.configuration.CertificateId, false);
            store.Close();

            // A thumbprint match wins over a subject match. When several certificates match, the
            // first in the collection is used.
            if (certificatesByThumbprint.Count > 0)
            {
                thumbprint = certificatesByThumbprint[0].Thumbprint;
                return true;
            }

            if (certificatesBySubjectName.Count > 0)
            {
                thumbprint = certificatesBySubjectName[0].Thumbprint;
                return true;
            }

            thumbprint = string.Empty;
            return false;
        }

        /// <summary>
        /// The install certificate.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        private bool InstallCertificate(string path, out string thumbprint)
        {
            // The PFX is opened with an empty password. MachineKeySet with PersistKeySet keeps the
            // private key in the machine key store after this object is gone, so http.sys can use
            // it. A load failure happens outside the try, so it is thrown to the caller.
            var x509Certificate = new X509Certificate2(path, string.Empty, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);

                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                try
                {
                    store.Open(OpenFlags.ReadWrite);
                    // The certificate is added only when no certificate with the same thumbprint
                    // is in My, so repeated starts do not create duplicates. Either way, its
                    // thumbprint is returned below.
                    if (store.Certificates.Find(X509FindType.FindByThumbprint, x509Certificate.Thumbprint, false).Count == 0)
                    {
                        store.Add(x509Certificate);
                        this.logger.Debug("Certification installed.");
                    }
                }
                catch (Exception e)
                {
                    this.logger.Error(e, $"Unable to install certificate.");
                    thumbprint = "";
                    return false;
                }
                finally
                {
                    // Close runs on both success and failure; the early return in the catch still
                    // goes through this finally.
                    store.Close();
                }

            thumbprint = x509Certificate.Thumbprint;
            return true;
        }
    }
}
