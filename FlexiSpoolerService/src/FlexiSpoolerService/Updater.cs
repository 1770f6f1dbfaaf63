/*
 * Finds versioned spooler folders beside the service executable, loads the highest-versioned
 * Spooler.dll into its own AppDomain, and drives it through its lifecycle across that boundary.
 * Start is guarded by isRunning. It picks the latest version, initializes and starts the spooler
 * with that version's desktop UI path, then runs job recovery. Stop asks the spooler to stop
 * communication and stop itself, waits up to ten seconds, and unloads the AppDomain whether or not
 * the spooler stopped in time. Deriving from MarshalByRefObject with a null lease means a remote
 * reference to this object does not expire.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using NLog;
using SpoolerInterface;

namespace FlexiSpoolerService
{
    /// <summary>
    /// Reponsible for controlling service startup by dynamically instantiating a Spooler.dll assembly.
    /// </summary>
    // ReSharper disable once ClassNeverInstantiated.Global
    public class Updater : MarshalByRefObject
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private const string spoolerFolder = "Spooler ";
        private const string spoolerAssemblyName = "Spooler.dll";

        private ISpooler spooler;
        private readonly string assemblyPath;
        private bool isRunning;
        private readonly string spoolerPath;
        private readonly string uiPath;

        public Updater()
        {
            assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Keeps a {0} placeholder for the version, for example <dir>\Spooler {0}. uiPath
            // inherits the placeholder, so both paths are filled later with string.Format.
            spoolerPath = Path.Combine(assemblyPath, "Spooler {0}");
            uiPath = Path.Combine(spoolerPath, "DesktopInterface", "DesktopInterface.exe");
        }

        public bool Start()
        {
            if (isRunning)
            {
                logger.Info("Service has already been started. No need to start it again.");
                return true;
            }

            // The flag is set before loading, so after a failed attempt any further Start call
            // still returns true at once.
            isRunning = true;

            try
            {
                List<Version> versions = GetSpoolerVersions();

                // The list is sorted ascending, so the last entry is the highest version. Because
                // Version compares numerically, 1.10.0 wins over 1.9.0.
                Version latestSpoolerVersion = versions[versions.Count - 1];
                spooler = LoadSpooler(latestSpoolerVersion);

                versions.Remove(latestSpoolerVersion);

                // Start is only called if Initialize returns true, and job recovery only runs
                // after both have succeeded.
                bool success = spooler.Initialize() && spooler.Start(string.Format(uiPath, latestSpoolerVersion), null);
                if (success)
                {
                    spooler.RunJobRecovery();
                }

                return success;
            }
            catch (Exception e)
            {
                logger.Error(e, "Error during FlexiSpooler application initialization.");
                return false;
            }
        }

        private List<Version> GetSpoolerVersions()
        {
            // Each folder name that contains "Spooler " and passes the Spooler.dll check becomes a
            // Version; for example, "Spooler 2.1.0" gives 2.1.0.
            var spoolerVersions = Directory.GetDirectories(assemblyPath)
                .Select(Path.GetFileName)
                .Where(d => d.Contains(spoolerFolder) && File.Exists(Path.Combine(d, spoolerAssemblyName)))
                .Select(GetSpoolerVersion)
                .ToList();

            // An empty result throws, so Start logs the error and returns false instead of
            // indexing an empty list.
            if (spoolerVersions.Count == 0)
            {
                throw new FileNotFoundException("No FlexiSpooler application was found.");
            }

            spoolerVersions.Sort();

            return spoolerVersions;
        }

        private static Version GetSpoolerVersion(string versionName)
        {
            // Version.Parse throws when the remainder is not a version, as with "Spooler old", and
            // that exception aborts Start.
            return Version.Parse(versionName.Replace(spoolerFolder, ""));
        }

        private ISpooler LoadSpooler(Version version)
        {
            string applicationDomainName = spoolerFolder + version;
            string assemblyPath = Path.Combine(string.Format(spoolerPath, version), spoolerAssemblyName);

            logger.Info($"Loading FlexiSpooler application version [{version}] from assembly [{assemblyPath}].");

            // The new domain's base directory is the service folder. The domain name, such as
            // "Spooler 2.1.0", doubles as its relative search path.
            var appDomain = AppDomain.CreateDomain(applicationDomainName, null, this.assemblyPath, applicationDomainName, false);
            // Creates Spooler.Spooler inside the new domain and returns a proxy, so every spooler
            // call crosses the domain boundary.
            var spooler = (ISpooler)appDomain.CreateInstanceFromAndUnwrap(assemblyPath, "Spooler.Spooler");

            logger.Info($"FlexiSpooler application version [{version}] loaded.");

            return spooler;
        }

        public void Stop()
        {
            // Read before the guard so that log lines carry the domain name; it is null when no
            // spooler was loaded.
            string name = spooler?.Domain.FriendlyName;

            if (!isRunning || spooler == null)
            {
                logger.Info($"[{name}] Service is not running anymore. No need to stop it.");
                return;
            }

            isRunning = false;

            logger.Info($"[{name}] Stopping and unloading.");
            // Both stop requests are issued before any waiting. Wait(10000) returns false if the
            // two RemoteTasks have not both completed within ten seconds.
            bool exited = Task.Run(async () =>
            {
                var insideTask = new RemoteTask();
                spooler.StopCommunication(insideTask, "", null);

                var serviceTask = new RemoteTask();
                spooler.Stop(serviceTask);

                await Task.WhenAll(insideTask.Task, serviceTask.Task).ConfigureAwait(false);
            }).Wait(10000);

            if (!exited)
            {
                logger.Warn($"[{name}] Could not be stopped within 10 seconds, forcing unload.");
            }

            try
            {
                // Unloading happens even after a timeout, tearing down whatever the spooler is
                // still running in its domain.
                AppDomain.Unload(spooler.Domain);
                logger.Info($"[{name}] Unloaded.");
            }
            catch (CannotUnloadAppDomainException e)
            {
                logger.Warn(@"Could not unload application domain, stepping over it.");
                logger.Trace(e);
            }
        }

        public override object InitializeLifetimeService()
        {
            // never expires https://msdn.microsoft.com/en-us/library/system.marshalbyrefobject.initializelifetimeservice(v=vs.110).aspx
            return null;
        }
    }
}
