namespace HttpServer.Certificates
{
    /// <summary>
    /// The certificate installer.
    /// </summary>
    public interface ICertificateInstaller
    {
        /// <summary>
        /// Try install certificate to the local certificate store.
        /// </summary>
        /// <param name="thumbprint">
        /// The thumbprint.
        /// </param>
        /// <returns>
        /// The result.
        /// </returns>
        bool TryInstallCertificate(out string thumbprint);
    }
}
