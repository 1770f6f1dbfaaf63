/*
 * Stand-in for the maker's native renderer (hcprender) and its wrapper, which can't be had.
 * It keeps what HcpRenderProcess calls and renders no print data: hcprender_render checks that the
 * input file exists and is not empty, then writes one blank A4 page (595 x 842 at 72 dpi, white)
 * of the requested output type to the output file:
 * - PNG: a white PNG image;
 * - NATIVE_PWG: a PWG raster stream ("RaS2", one page header, 8-bit sgray lines);
 * - HCPRP: that format isn't public; the stand-in writes one ASCII line instead:
 *   "HCPRP blank page A4 595x842 vendor <vendor>".
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace HcprenderWrapper
{
  public enum ContextType
  {
    HCPRENDER_CONTEXT_CPU
  }

  public enum OutputType
  {
    HCPRENDER_OUTPUT_PNG,
    HCPRENDER_OUTPUT_HCPRP,
    HCPRENDER_OUTPUT_NATIVE_PWG
  }

  public enum RenderResult
  {
    HCPRENDER_OK,
    HCPRENDER_ERROR_INPUT_NOT_FOUND,
    HCPRENDER_ERROR_INPUT_EMPTY,
    HCPRENDER_ERROR_OUTPUT
  }

  public enum PrinterVendor
  {
    HP,
    BROTHER,
    CANON,
    EPSON,
    FUJI_XEROX,
    KONICA_MINOLTA,
    RICOH,
    TOSHIBA,
    XEROX,
    AUTOMATIC
  }

  public static class HcprenderApi
  {
    private const int Width = 595;
    private const int Height = 842;
    private const byte White = 0xFF;

    private class Context
    {
      public string OutputFile;
      public OutputType OutputType;
    }

    public static IntPtr hcprender_new_context(ContextType contextType)
    {
      return GCHandle.ToIntPtr(GCHandle.Alloc(new Context()));
    }

    public static void hcprender_set_output_file(IntPtr context, string outputFile)
    {
      Get(context).OutputFile = outputFile;
    }

    public static void hcprender_set_output_type(IntPtr context, OutputType outputType)
    {
      Get(context).OutputType = outputType;
    }

    public static RenderResult hcprender_render(IntPtr context, PrinterVendor vendor, string inputPath)
    {
      var ctx = Get(context);
      if (!File.Exists(inputPath)) return RenderResult.HCPRENDER_ERROR_INPUT_NOT_FOUND;
      if (new FileInfo(inputPath).Length == 0) return RenderResult.HCPRENDER_ERROR_INPUT_EMPTY;
      try
      {
        using (var output = File.Create(ctx.OutputFile))
        {
          switch (ctx.OutputType)
          {
            case OutputType.HCPRENDER_OUTPUT_NATIVE_PWG:
              WritePwg(output);
              break;
            case OutputType.HCPRENDER_OUTPUT_HCPRP:
              var line = Encoding.ASCII.GetBytes($"HCPRP blank page A4 {Width}x{Height} vendor {vendor}\n");
              output.Write(line, 0, line.Length);
              break;
            default:
              WritePng(output);
              break;
          }
        }
      }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
      {
        return RenderResult.HCPRENDER_ERROR_OUTPUT;
      }
      return RenderResult.HCPRENDER_OK;
    }

    public static void hcprender_free_context(IntPtr context)
    {
      GCHandle.FromIntPtr(context).Free();
    }

    private static Context Get(IntPtr context) => (Context)GCHandle.FromIntPtr(context).Target;

    private static void WritePng(Stream output)
    {
      using (var bitmap = new Bitmap(Width, Height, PixelFormat.Format24bppRgb))
      {
        using (var graphics = Graphics.FromImage(bitmap))
          graphics.Clear(Color.White);
        bitmap.Save(output, ImageFormat.Png);
      }
    }

    private static void WritePwg(Stream output)
    {
      var header = new byte[1796];
      PutString(header, 0, "PwgRaster");
      PutUInt32(header, 276, 72); // HWResolution
      PutUInt32(header, 280, 72);
      PutUInt32(header, 340, 1); // NumCopies
      PutUInt32(header, 352, Width); // PageSize in points
      PutUInt32(header, 356, Height);
      PutUInt32(header, 372, Width);
      PutUInt32(header, 376, Height);
      PutUInt32(header, 384, 8); // BitsPerColor
      PutUInt32(header, 388, 8); // BitsPerPixel
      PutUInt32(header, 392, Width); // BytesPerLine
      PutUInt32(header, 396, 0); // ColorOrder chunky
      PutUInt32(header, 400, 18); // ColorSpace sgray
      PutUInt32(header, 420, 1); // NumColors
      PutUInt32(header, 452, 1); // TotalPageCount
      PutUInt32(header, 456, 1); // CrossFeedTransform
      PutUInt32(header, 460, 1); // FeedTransform
      PutUInt32(header, 472, Width); // ImageBoxRight
      PutUInt32(header, 476, Height); // ImageBoxBottom
      PutString(header, 1732, "iso_a4_210x297mm");

      output.Write(Encoding.ASCII.GetBytes("RaS2"), 0, 4);
      output.Write(header, 0, header.Length);
      // A white line: runs of at most 128 repeated pixels (count - 1, then the pixel).
      var line = new MemoryStream();
      for (var left = Width; left > 0; left -= 128)
      {
        line.WriteByte((byte)(Math.Min(left, 128) - 1));
        line.WriteByte(White);
      }
      // Each line is preceded by its repeat count - 1, at most 256 lines at a time.
      for (var left = Height; left > 0; left -= 256)
      {
        output.WriteByte((byte)(Math.Min(left, 256) - 1));
        line.WriteTo(output);
      }
    }

    private static void PutUInt32(byte[] buffer, int offset, uint value)
    {
      buffer[offset] = (byte)(value >> 24);
      buffer[offset + 1] = (byte)(value >> 16);
      buffer[offset + 2] = (byte)(value >> 8);
      buffer[offset + 3] = (byte)value;
    }

    private static void PutString(byte[] buffer, int offset, string value)
    {
      Encoding.ASCII.GetBytes(value, 0, value.Length, buffer, offset);
    }
  }
}
