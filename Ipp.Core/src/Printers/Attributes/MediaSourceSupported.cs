/*
 * Provides "auto" as the default media source, through an instance field rather than a static one.
 */
namespace Ipp.Core.Printers.Attributes
{
    public class MediaSourceSupported
    {
        public readonly string AirPrintDefault = "auto";
    }
}
