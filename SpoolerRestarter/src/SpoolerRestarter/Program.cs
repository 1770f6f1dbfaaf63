/*
 * Restarts a running spooler Windows service. It stops the service and polls until the service
 * reports Stopped, then starts it and polls until it reports Running. Any exception, including a
 * polling timeout, is caught and logged in Main.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using Logging;

namespace SpoolerRestarter;

internal class Program
{
    private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    private const int delayForStatusCheck = 1000;
    private const int maxStatusChecks = 120;

    static void Main(string[] args)
    {
        ActivityLogging.SetupActivityIdLayout();
        using ActivityScope ctx = new();

        try
        {
            ServiceController fspService = new ServiceController("TorleTecSQ-FSP");
            // Status throws InvalidOperationException when no such service exists; the catch below
            // logs it. A stopped, paused or pending service is not restarted.
            if (fspService.Status != ServiceControllerStatus.Running)
            {
                logger.Warn("Flexispooler is not running, cannot restart it.");
                return;
            }

            logger.Info("Stopping FlexiSpooler...");
            StopSpooler(fspService);
            logger.Info("FlexiSpooler is stopped, starting again...");
            // A timeout while stopping throws past this line, so the service is not started again.
            StartSpooler(fspService);
            logger.Info("FlexiSpooler is running. Exiting restarter.");
        }
        catch(Exception ex)
        {
            logger.Error(ex, "Problem occured during restarting service.");
        }
    }

    private static void StopSpooler(ServiceController fspService)
    {
        fspService.Stop();
        WaitForStatus(fspService, ServiceControllerStatus.Stopped);
    }

    private static void StartSpooler(ServiceController fspService)
    {
        fspService.Start();
        WaitForStatus(fspService, ServiceControllerStatus.Running);
    }

    private static void WaitForStatus(ServiceController fspService, ServiceControllerStatus status)
    {
        int statusChecks = 0;
        while (fspService.Status != status)
        {
            // The counter rises on each check that misses the target status. The 121st miss
            // throws, after 120 sleeps of 1000 ms, or roughly two minutes.
            if (++statusChecks > maxStatusChecks)
            {
                throw new System.TimeoutException($"FlexiSpooler service did not reach status {status}, its status is {fspService.Status}.");
            }
            Thread.Sleep(delayForStatusCheck);
            // ServiceController caches Status, so without Refresh the loop would never see the
            // change.
            fspService.Refresh();
            logger.Debug($"FlexiSpooler service status = {fspService.Status}");
        }
    }
}
