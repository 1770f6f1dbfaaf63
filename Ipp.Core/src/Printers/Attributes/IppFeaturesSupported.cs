/*
 * Defines string keywords a printer can report as supported features. These are AirPrint versions
 * 1.5 to 1.7, a "none" keyword, and features such as job saving, proof printing and IPP
 * Everywhere.
 */
namespace Ipp.Core.Printers.Attributes
{
    public class IppFeaturesSupported
    {
        public const string AirPrintv17 = "airprint-1.7";
        public const string AirPrintv16 = "airprint-1.6";
        public const string AirPrintv15 = "airprint-1.5";

        /// <summary>
        /// Keyword for reporting that no such features are supported.
        /// </summary>
        public const string None = "none";

        public const string JobSave = "job-save";
        public const string PageOverrides = "page-overrides";
        public const string ProofPrint = "proof-print";
        public const string SubscriptionObject = "subscription-object";
        public const string IppEverywhere = "ipp-everywhere";
    }
}
