/*
 * Carries one fixed semicolon-separated device ID string in the Default instance field.
 */
namespace Ipp.Core.Printers.Attributes
{
  public class PrinterDeviceId
  {
    public readonly string Default = "MANUFACTURER:TORLETEC;COMMAND SET:PDF,URF;MODEL:TORLETEC-AP2;URF:V1.4,W8,SRGB24,RS150-600,IS1-2-3-4-5-6-7,PQ1-2-3-4-5,DM2,OB1-2-3-4-5-6-7-8-9,OFU0,CP1";
  }
}
