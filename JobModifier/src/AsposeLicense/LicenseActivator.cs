/*
 * Installs the Aspose.Pdf license once per process from a license file embedded as a manifest
 * resource in the executing assembly. Activate takes a lock, returns at once if the static flag is
 * already set, and otherwise installs the license and then sets the flag. A failure is logged and
 * rethrown before the flag is set, so a later call tries again.
 */
using System;
using System.Reflection;
using Aspose.Pdf;
using NLog;

namespace JobModifier.AsposeLicense
{
    internal class LicenseActivator
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// This must match the manifest name of the embedded resource, which is the namespace path
        /// followed by the file name.
        /// </summary>
        private const string asposeEmbeddedLicense = nameof(JobModifier) + "." + nameof(AsposeLicense) + "." + "Aspose.Total.Product.Family.lic";
        private static bool licenseActivated;
        
        internal static void Activate()
        {
            // The lock makes the check of the flag and its setting one step, so callers on several
            // threads install the license once.
            lock (asposeEmbeddedLicense)
            {
                if (licenseActivated)
                    return;

                InstallAsposeLicense();
                licenseActivated = true;
            }
        }

        private static void InstallAsposeLicense()
        {
            try
            {
                using (var asposeLicense =  Assembly.GetExecutingAssembly().GetManifestResourceStream(asposeEmbeddedLicense))
                {
                    new License().SetLicense(asposeLicense);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to activate Aspose license.");
                throw;
            }
        }
    }
}
