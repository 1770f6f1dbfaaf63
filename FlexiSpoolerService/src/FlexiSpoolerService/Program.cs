/*
 * Hosts FlexiSpoolerService through Topshelf, using the Linux host where available, and returns
 * the host's exit code as the process result. The activity-id log layout and an
 * unhandled-exception logger are set up before the host runs.
 */
using System;
using Logging;
using NLog;
using Topshelf;

namespace FlexiSpoolerService
{
    internal class Program
    {
        private static int Main(string[] args)
        {
            ActivityLogging.SetupActivityIdLayout();

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            return (int) HostFactory.Run(service =>
            {
                service.Service<FlexiSpoolerService>();

                service.UseLinuxIfAvailable();

                service.SetDisplayName("TorleTec SafeQ FlexiSpooler");
                service.SetServiceName(FlexiSpoolerService.ServiceName);
                service.SetDescription("Receives, stores, and releases print jobs.");

                // Recovery applies only when the service crashes. Each RestartService(1) call adds
                // one restart action with a one-minute delay.
                service.EnableServiceRecovery(config =>
                {
                    config.OnCrashOnly();
                    config.RestartService(1);
                    config.RestartService(1);
                    config.RestartService(1);
                });
            });
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject is passed as null when it is not an Exception. The catch keeps a
                // failure while logging from throwing out of the handler.
                LogManager.GetCurrentClassLogger().Error(e.ExceptionObject as Exception,
                    $"Unhandled exception encountered, and it is [{(e.IsTerminating ? "terminating" : "non-terminating")}].");
            }
            catch
            {
                // suppress secondary exceptions
            }
        }
    }
}
