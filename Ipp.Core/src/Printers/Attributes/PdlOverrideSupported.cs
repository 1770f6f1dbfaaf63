/*
 * Offers the keywords "attempted" and "guaranteed" as read-only instance fields.
 */
namespace Ipp.Core.Printers.Attributes
{
  public class PdlOverrideSupported
  {
    public readonly string AttemptedAirPrintDefault = "attempted";
    public readonly string Guaranteed = "guaranteed";
  }
}
