/*
 * Supplies "auto" as an output bin default through an instance field.
 */
namespace Ipp.Core.Printers.Attributes
{
  public class OutputBins
  {
    public readonly string AirPrintDefault = "auto";
  }
}
