/*
 * Lists four color mode keywords as compile-time constants, readable without an instance.
 */
namespace Ipp.Core.Printers.Attributes
{
  public class PrintColorModeSupported
  {
    public const string Auto = "auto";
    public const string AutoMonochrome = "auto-monochrome";
    public const string Monochrome = "monochrome";
    public const string Color = "color";
  }
}
