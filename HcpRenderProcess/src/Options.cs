using System;
using Contracts;
using HcprenderWrapper;

namespace HcpRenderProcess
{
  /// <summary>
  ///   Initialized and stores HcpRenderProcess parameters.
  /// </summary>
  internal class Options
  {
    public readonly Guid JobId;
    public readonly string JobStorePath;
    public readonly OutputType OutputType;
    public readonly HcprenderWrapper.PrinterVendor PrinterVendor;

    /// <summary>
    ///   Given JobId is validated and initialized before being passed to Options constructor.
    /// </summary>
    /// <param name="jobId">Id of the job.</param>
    private Options(Guid jobId, string jobStorePath, HcprenderWrapper.PrinterVendor printerVendor,
      OutputType outputType = OutputType.HCPRENDER_OUTPUT_PNG)
    {
      JobId = jobId;
      JobStorePath = jobStorePath;
      PrinterVendor = printerVendor;
      OutputType = outputType;
    }

    /// <summary>
    ///   Parse given command line arguments.
    /// </summary>
    /// <param name="args">
    ///   Command line arguments: job id, job store path, printer vendor and an optional job language.
    /// </param>
    public static Options Parse(string[] args)
    {
      if (args.Length != 3 && args.Length != 4)
        throw new ArgumentException(string.Format("Incorrect count of arguments [{0}].",
          args.Length));

      if (!Guid.TryParse(args[0].Trim(), out var jobId)) throw new ArgumentException($"Failed to parse job guid [{args[0]}].");
      var path = args[1].Trim();
      var printerVendor = (Contracts.PrinterVendor)Enum.Parse(typeof(Contracts.PrinterVendor), args[2]);
      if (args.Length == 3) return new Options(jobId, path, GetMappedVendor(printerVendor));

      // format is set to render
      var jobLanguage = (JobLanguage)Enum.Parse(typeof(JobLanguage), args[3]);
      return new Options(jobId, path, GetMappedVendor(printerVendor), GetMappedOutputType(jobLanguage));
    }

    /// <summary>
    ///   Map JobLanguage to OutputType for hcprender
    ///   Nt, Ntf, and unknownLanguage are mapped to PNG, as it's impossible to
    ///   detect the language during `ParserProcess`, so the widest supported
    ///   hcplib format is used.
    /// </summary>
    /// <param name="jobLanguage">language used in HCPLib checking</param>
    private static OutputType GetMappedOutputType(JobLanguage jobLanguage)
    {
      switch (jobLanguage)
      {
        case JobLanguage.PaginatedHp:
        case JobLanguage.Pjl:
        case JobLanguage.Pcl:
          return OutputType.HCPRENDER_OUTPUT_HCPRP;

        case JobLanguage.PclXl:
          return OutputType.HCPRENDER_OUTPUT_NATIVE_PWG;

        case JobLanguage.Nt:
        case JobLanguage.Ntf:
        case JobLanguage.Automatic:
        case JobLanguage.OctetStream:
        case JobLanguage.PostScript:
        case JobLanguage.Xps:
        default:
          return OutputType.HCPRENDER_OUTPUT_PNG;
      }
    }

    /// <summary>
    ///   Map vendors for Hcprender
    /// </summary>
    private static HcprenderWrapper.PrinterVendor GetMappedVendor(Contracts.PrinterVendor printerVendor)
    {
      switch (printerVendor)
      {
        case Contracts.PrinterVendor.HPINC:
        case Contracts.PrinterVendor.OTHER:
        case Contracts.PrinterVendor.KYOCERAORIG:
        case Contracts.PrinterVendor.UNKNOWN:
          //HPINC, OTHER, KYOCERAORIG, UNKNOWN -> HP
          return HcprenderWrapper.PrinterVendor.HP;
        case Contracts.PrinterVendor.BROTHERIND:
          return HcprenderWrapper.PrinterVendor.BROTHER;
        case Contracts.PrinterVendor.CANONKK:
        case Contracts.PrinterVendor.CANONTEC:
        case Contracts.PrinterVendor.CANONJPNINC:
        case Contracts.PrinterVendor.CANONINC_PHP:
          return HcprenderWrapper.PrinterVendor.CANON;
        case Contracts.PrinterVendor.EPSONCOR:
        case Contracts.PrinterVendor.EPSONTMINC:
          return HcprenderWrapper.PrinterVendor.EPSON;
        case Contracts.PrinterVendor.FUJIXEROXORIGJPN:
          return HcprenderWrapper.PrinterVendor.FUJI_XEROX;
        case Contracts.PrinterVendor.KONICAPRI:
        case Contracts.PrinterVendor.KONICAMIN:
          return HcprenderWrapper.PrinterVendor.KONICA_MINOLTA;
        case Contracts.PrinterVendor.RICOHPRI:
          return HcprenderWrapper.PrinterVendor.RICOH;
        case Contracts.PrinterVendor.TOSHIBABCK:
          return HcprenderWrapper.PrinterVendor.TOSHIBA;
        case Contracts.PrinterVendor.XEROXCORP:
        case Contracts.PrinterVendor.XEROXORIG:
          return HcprenderWrapper.PrinterVendor.XEROX;
        // Possible XPS vendors
        case Contracts.PrinterVendor.MICROSOFT:
        case Contracts.PrinterVendor.GOOGLE:
        case Contracts.PrinterVendor.BLUEBEAM:
        default:
          return HcprenderWrapper.PrinterVendor.AUTOMATIC;
      }
    }
  }
}
