/*
 * Entry point of the parser process. It reads the activity id for log correlation, parses the
 * options, and renders the job from standard input to standard output. It returns 0 on success and
 * -1 on any failure.
 */
using System;
using System.Globalization;
using System.Threading;
using Logging;

namespace ParserProcess
{
    class Program
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();


        static int Main(string[] args)
        {
            ActivityLogging.SetupActivityIdLayout();

            // Checked before Options.Parse, so a bad or missing id is logged without an activity
            // scope and returns -1 instead of throwing.
            if (args.Length < 1 || !Guid.TryParse(args[0], out Guid activityId))
            {
                logger.Error("Could not parse activity ID from arguments, " +
                    "ParserProcess started with arguments [" + string.Join(", ", args) + "].");
                return -1;
            }

            using (new ActivityScope(activityId))
            {
                logger.Info("ParserProcess started with arguments [" + string.Join(", ", args) + "].");
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en");
                // Options.Parse throws on bad arguments and nothing here catches that, so this
                // handler reports it and ends the process with -1.
                AppDomain.CurrentDomain.UnhandledException += UnhandledException;

                int returnCode;
                var options = Options.Parse(args);
                using (var renderer = new JobRenderer(Console.OpenStandardInput(), Console.OpenStandardOutput(), options))
                {
                    returnCode = renderer.Render() ? 0 : -1;
                }

                logger.Info($"ParserProcess finished with exit code [{returnCode}].");

                return returnCode;
            }
        }
        static void UnhandledException(object sender, UnhandledExceptionEventArgs exceptionEvent)
        {
            GC.Collect();
            var ex = exceptionEvent.ExceptionObject as Exception;
            // Writes the message to standard error, logs it and exits with -1; any exception
            // raised along the way is ignored.
            try
            {
                Console.Error.WriteLine(ex.Message);

                logger.Error(ex, "Unhandled exception.");

                Environment.Exit(-1);
            }
            catch
            {
            }
        }
    }
}
