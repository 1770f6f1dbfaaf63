/*
 * Renders a stored print job through a native CPU render context and writes the result back into
 * the same job store directory. The constructor creates the context and sets its output file and
 * output type from the options, so it must finish before Render is called. Render then hands the
 * job data file and printer vendor to the native render call and returns false on any error result
 * or exception. Dispose closes both streams and frees the native context.
 */
using System;
using System.IO;
using System.Text;
using Contracts;
using HcprenderWrapper;
using NLog;

namespace HcpRenderProcess
{
  internal class HcpRender : IDisposable
  {
    private const int bufferSize = 4096;

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    private readonly IntPtr context;

    private readonly Stream input;

    private readonly Options options;

    private readonly StreamWriter output;

    public HcpRender(Stream input, Stream output, Options options)
    {
      this.input = input;
      // Output is written as ASCII with AutoFlush on, so each write reaches the underlying stream
      // at once.
      this.output = new StreamWriter(output, Encoding.ASCII, bufferSize)
      {
        AutoFlush = true
      };
      this.options = options;
      try
      {
        context = HcprenderApi.hcprender_new_context(ContextType.HCPRENDER_CONTEXT_CPU);
      }
      catch (Exception ex)
      {
        logger.Error("HcpRenderProcess failed initialize hcprender context [{0}].", ex.Message);
        // If the native context cannot be created, the whole process exits with code -1, so the
        // output setup below never runs.
        Environment.Exit(-1);
      }

      HcprenderApi.hcprender_set_output_file(context, PathToRenderedJob);
      HcprenderApi.hcprender_set_output_type(context, options.OutputType);
    }

    /// <summary>
    /// Each path is the job store directory joined with the job id plus a type-specific suffix:
    /// JobData for the input and HcpRenderJob for the rendered output.
    /// </summary>
    private string PathToJob =>
      Path.Combine(options.JobStorePath, options.JobId + JobSuffixes.jobItemSuffixes[typeof(JobSuffixes.JobData)]);

    private string PathToRenderedJob => Path.Combine(options.JobStorePath,
      options.JobId + JobSuffixes.jobItemSuffixes[typeof(JobSuffixes.HcpRenderJob)]);

    /// <summary>
    ///   Render given job.
    /// </summary>
    /// <returns>Returns true if the job was rendered without failure.</returns>
    public bool Render()
    {
      try
      {
        logger.Debug("Starting job ({0}) rendering.", options.JobId);
        var result = HcprenderApi.hcprender_render(context, options.PrinterVendor, PathToJob);
        // Any result other than OK is printed to the console, not the logger, with both its name
        // and its numeric value.
        if (result != RenderResult.HCPRENDER_OK)
        {
          Console.WriteLine("Render failed with result {0} ({1})", result.ToString(), (int)result);
          return false;
        }
        logger.Debug("Job rendering has finished.");
      }
      catch (Exception e)
      {
        logger.Error(e, "Failed to render job.");
        return false;
      }

      return true;
    }

    public void Dispose()
    {
      input?.Dispose();
      output?.Dispose();
      // Only a non-zero handle is passed to the native free call.
      if (context == IntPtr.Zero) return;
      HcprenderApi.hcprender_free_context(context);
    }
  }
}
