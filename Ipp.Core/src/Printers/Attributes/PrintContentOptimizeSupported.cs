/*
 * Provides "auto" as a content optimization keyword through an instance field.
 */
namespace Ipp.Core.Printers.Attributes
{
  public class PrintContentOptimizeSupported
  {
    public readonly string Auto = "auto";
  }
}
