/*
 * Hosts the spooler as a Topshelf service. Start returns at once and hands the real startup to a
 * background task, which arms a restart trigger on the executable's folder and asks an Updater to
 * load and start the spooler. If that startup reports failure or throws, the task calls
 * hostControl.Stop so the host shuts the service down. Stop reuses the activity scope created in
 * Start, disposes the trigger and stops the updater, and logs any error instead of rethrowing it.
 */
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Common;
using Logging;

using NLog;
using SpoolerInterface;
using Topshelf;

namespace FlexiSpoolerService
{
    /// <summary>
    ///     Summary description for ServiceInstaller.
    /// </summary>
    // ReSharper disable once ClassNeverInstantiated.Global
    public class FlexiSpoolerService : ServiceControl
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static string ServiceName { get; } = "TorleTecSQ-FSP";

        private readonly FileTrigger restartTrigger = new FileTrigger();

        private Updater updater;

        private ActivityScope activityScope;

        public bool Start(HostControl hostControl)
        {
            activityScope = new ActivityScope();

            // ReSharper disable once ConvertClosureToMethodGroup
            Task.Run(() => StartUpdater(hostControl));

            // Returning true before startup finishes lets the host report the service as started;
            // a failure shows up later through hostControl.Stop.
            return true;
        }

        private void StartUpdater(HostControl hostControl)
        {
            try
            {
                // The trigger is armed before the updater is created, so a restart can be
                // requested while the spooler is still loading.
                logger.Info("Starting to initialize the service...");

                // ReSharper disable once RedundantLambdaParameterType
                restartTrigger.Initialize((RemoteTask _) => { RestartTriggered(); },
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                updater = new Updater();

                bool started = updater.Start();
                if (started)
                {
                    logger.Info("Service started successfully.");
                }
                else
                {
                    logger.Error("Service could not be started.");
                    hostControl.Stop();
                }
            }
            catch (System.Exception e)
            {
                logger.Error(e, "Unhandled exception occured");
                hostControl.Stop();
            }
        }

        private static void RestartTriggered()
        {
            var restarterPath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                "SpoolerRestarter.exe");

            logger.Info($"Restart trigger detected, running restarter. [{restarterPath}]");
            // The restarter is launched from the service's own folder with no arguments; this
            // method does not stop the service itself.
            ExternalProcess.Run(restarterPath, "");
        }

        public bool Stop(HostControl hostControl)
        {
            using (new ActivityScope(activityScope))
            {
                try
                {
                    logger.Info("Stopping service...");
#pragma warning disable 4014
                    restartTrigger?.Dispose();
#pragma warning restore 4014
                    updater.Stop();
                }
                catch (System.Exception e)
                {
                    logger.Error(e, "Error occurred during stopping of TorleTec FlexiSpooler");
                }

                // Reports a successful stop even when disposal or updater shutdown threw.
                return true;
            }
        }
    }
}
