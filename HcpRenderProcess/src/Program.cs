/*
 * Renders a job by streaming standard input through HcpRender to standard output, with options
 * parsed from the arguments. The exit code is 0 when Render returns true. It is -1 when Render
 * returns false, when no arguments are given, or when an unhandled exception reaches the handler.
 */
using System;
using System.Globalization;
using System.Threading;
using Logging;
using NLog;

namespace HcpRenderProcess
{
  /// <summary>
  ///   Entry point for HcpRenderProcess.
  /// </summary>
  internal class Program
  {
    private const int ExitSuccess = 0;
    private const int ExitError = -1;

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    private static int Main(string[] args)
    {
      ActivityLogging.SetupActivityIdLayout();

      if (args.Length < 1)
      {
        logger.Error("HcpRenderProcess didn't start - incorrect number of arguments.");
        return ExitError;
      }
      // log the arguments
      logger.Info("HcpRenderProcess started with arguments [{0}].", string.Join(", ", args));

      // Fixing the thread culture to English makes culture-dependent formatting the same on every
      // machine.
      Thread.CurrentThread.CurrentCulture = new CultureInfo("en");
      AppDomain.CurrentDomain.UnhandledException += UnhandledException;
      Options options = Options.Parse(args);
      var result = ExitError;
      using (var hcpRender
        = new HcpRender(System.Console.OpenStandardInput(), System.Console.OpenStandardOutput(), options))
        result = hcpRender.Render() ? ExitSuccess : ExitError;
      logger.Info("HcpRenderProcess finished with exit code [{0}].", result);
      return result;
    }

    private static void UnhandledException(object sender, UnhandledExceptionEventArgs exceptionEvent)
    {
      GC.Collect();
      var exception = exceptionEvent.ExceptionObject as Exception;
      try
      {
        Console.Error.WriteLine(exception.Message);
        logger.Error(exception, "Unhandled exception.");
        // Exits with the same -1 code as the other failures. If writing or logging throws first,
        // the catch below swallows it and Exit is not reached.
        Environment.Exit(ExitError);
      }
      catch
      {
      }
    }
  }
}
