/*
 * Exposes "auto" as a read-only media type default on each instance.
 */
namespace Ipp.Core.Printers.Attributes
{
  public class MediaTypeSupported
  {
    public readonly string AirPrintDefault = "auto";
  }
}
