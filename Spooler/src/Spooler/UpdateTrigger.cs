/*
 * Joins two update sources to one callback: a file trigger watching the executable's folder and,
 * while the updater setting is enabled, the update downloader. Both receive TriggerUpdate, which
 * runs the caller's callback in the background and tears everything down once the RemoteTask
 * reports success. Initialize records the version, path and callback so that a later Enabled
 * change can start the downloader with the same values.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using Configuration;
using Common;
using NLog;
using SpoolerInterface;

namespace Spooler
{
public class UpdateTrigger : IDisposable
{
   private static readonly Logger logger = LogManager.GetCurrentClassLogger();

   private FileTrigger fileTrigger;
   private IUpdateDownloader updateDownloader;

   private readonly IUpdaterConfiguration updaterConfiguration;

   private Action<RemoteTask> triggerUpdate;
   private string version;
   private string spoolerServicePath;

   public UpdateTrigger(FileTrigger fileTrigger, IUpdateDownloader updateDownloader, IUpdaterConfiguration updaterConfiguration)
   {
      this.fileTrigger = fileTrigger;
      this.updateDownloader = updateDownloader;
      this.updaterConfiguration = updaterConfiguration;
      this.updaterConfiguration.ConfigurationChanged += ConfigurationChanged;
   }

   private void ConfigurationChanged(string[] changedValues)
   {
      // Only a change to the Enabled key matters; turning it on starts the downloader and turning
      // it off disposes it.
      if ((changedValues.Contains(updaterConfiguration.GetKey(nameof(updaterConfiguration.Enabled)))) == false)
         return;

      if (updaterConfiguration.Enabled)
      {
         updateDownloader.Initialize(version, spoolerServicePath, TriggerUpdate);
      }
      else
      {
         updateDownloader.Dispose();
      }
   }

   public bool Initialize(string version, string spoolerServicePath, Action<RemoteTask> triggerUpdate)
   {
      this.version = version;
      this.spoolerServicePath = spoolerServicePath;
      this.triggerUpdate = triggerUpdate;
      if (updaterConfiguration.Enabled)
      {
         updateDownloader.Initialize(version, spoolerServicePath, TriggerUpdate);
      }

      return InitializeFileTrigger();
   }

   private bool InitializeFileTrigger()
   {
      var fspPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

      // A false result from the file trigger fails the whole Initialize, even when the downloader
      // already started.
      if (fileTrigger.Initialize(TriggerUpdate, fspPath, FileTriggerId.UpdateSpooler) == false)
         return false;

      var triggerFilenames = FileTrigger.TriggerFilenames[FileTriggerId.UpdateSpooler];
      logger.Info($"Watching folder [{fspPath}] for file [{triggerFilenames}] to signal need for update.");

      return true;
   }

   private void TriggerUpdate(RemoteTask updateCompleted)
   {
      lock (this)
      {
         // The caller's callback runs off the calling thread; once the new version reports
         // success, this object disposes itself, stopping both sources.
         Task.Run(async () =>
         {
            triggerUpdate.Invoke(updateCompleted);

            if (await updateCompleted.Task.ConfigureAwait(false))
               Dispose();
         });
      }
   }

   public void Dispose()
   {
      // Unsubscribes first so later configuration changes don't reach the downloader after it is
      // released.
      updaterConfiguration.ConfigurationChanged -= ConfigurationChanged;

      fileTrigger?.Dispose();
      fileTrigger = null;

      updateDownloader?.Dispose();
      updateDownloader = null;
   }
}
}
