/*
 * Keeps the spooler in step with an update server. A self-rescheduling timer sends a heartbeat and
 * compares the server's version id with the local manifest. It then fetches the expected state and
 * downloads and checksums the new archive. Once the transition time arrives, it unpacks the
 * archive and hands a RemoteTask to the triggerUpdate callback. Every server call goes through
 * Request, which adds the auth header and on 401 or 403 re-registers or re-authorizes before
 * retrying. Initialize must run first, because it sets the path, callback and manifest that the
 * timer callback reads, and Dispose stops the timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Configuration;
using Contracts.ManagementServer;
using NLog;
using RemoteProxies;
using RestSharp;
using SpoolerInterface;
using LogLevel = Contracts.ManagementServer.LogLevel;

namespace Spooler
{
   public class UpdateDownloader : IUpdateDownloader, IEventReporter
   {
      private static readonly Logger logger = LogManager.GetCurrentClassLogger();

      /// <summary>
      /// Application name placed in the manifest that Initialize builds.
      /// </summary>
      private const string name = "fsp";
      /// <summary>
      /// Prefix added by GetResourcePath, so "heartbeat" becomes "system/v1/heartbeat".
      /// </summary>
      private const string updateServerRoot = "system/v1/";

      private readonly IConfiguration configuration;
      private readonly IUpdaterConfiguration updaterConfiguration;
      private readonly IServerProxy serverProxy;

      /// <summary>
      /// Folder under the service path that holds downloaded zip archives, one per version.
      /// </summary>
      private string PathForNewVersions => Path.Combine(spoolerServicePath, "Updates");

      private string spoolerServicePath;
      private Action<RemoteTask> triggerUpdate;

      /// <summary>
      /// Local view of the current and planned versions, replaced by a merged copy after each
      /// expected-state fetch that finds an update.
      /// </summary>
      private UpdateManifest updateManifest;
      /// <summary>
      /// Set to null by Dispose, which makes HeartBeat's ?.Change stop rescheduling.
      /// </summary>
      private Timer heartBeatTimer;
      /// <summary>
      /// Carries the spooler id on every Request and download; the register call sends no headers.
      /// </summary>
      private readonly Dictionary<string, string> authenticationHeaders;
      private readonly IRestCluster cluster;
      private readonly object registrationLock = new object();
      private readonly object authorizationLock = new object();
      /// <summary>
      /// Cached attempts guarded by their locks, so concurrent 401 or 403 handlers share one
      /// in-flight registration or authorization instead of starting several.
      /// </summary>
      private Task<bool> registration;
      private Task<bool> authorization;

      /// <summary>
      /// Immediately means now; otherwise it is the planned time, falling back to now when none is
      /// set. Transition must be non-null here.
      /// </summary>
      private DateTime TransitionTime => updateManifest.Transition.Type == TransitionType.Immediately 
                                            ? DateTime.Now 
                                            : updateManifest.Transition.TransitionTime ?? DateTime.Now;


      public UpdateDownloader(IConfiguration configuration, IUpdaterConfiguration updaterConfiguration, IRestCluster cluster, IServerProxy serverProxy)
      {
         this.configuration = configuration;
         this.updaterConfiguration = updaterConfiguration;
         this.cluster = cluster;
         this.serverProxy = serverProxy;
         authenticationHeaders = new Dictionary<string, string> { { "TorleTec-Auth-Token", configuration.SpoolerId.ToString() } };
      }

      public void Initialize(string version, string spoolerServicePath, Action<RemoteTask> triggerUpdate)
      {
         this.spoolerServicePath = spoolerServicePath;
         this.triggerUpdate = triggerUpdate;
         updateManifest = new UpdateManifest(name, version);
         // Due time 0 fires the first heartbeat at once, and the Infinite period makes the timer
         // one-shot, so runs never overlap.
         heartBeatTimer = new Timer(HeartBeat, null, 0, Timeout.Infinite);
      }

      /// <summary>
      /// Callers read a null reply as failure, for example an unreachable server.
      /// </summary>
      private async Task<TReply> Request<TRequest, TReply>(string resource, Method method, TRequest data = default)
            where TRequest : class
      {
         var response = await cluster.Request<TRequest, TReply>(GetResourcePath(resource), method, data, authenticationHeaders)
                                     .ConfigureAwait(continueOnCapturedContext: false);

         // On 401 it registers and then authorizes, retrying only if both succeed; the && skips
         // authorization when registration fails.
         if (response.Code == HttpStatusCode.Unauthorized && await Register().ConfigureAwait(false) && await Authorize().ConfigureAwait(false))
            response = await cluster.Request<TRequest, TReply>(GetResourcePath(resource), method, data, authenticationHeaders)
                                    .ConfigureAwait(continueOnCapturedContext: false);

         // On 403, including a retry above that came back 403, it re-authorizes only and retries
         // once more.
         if (response.Code == HttpStatusCode.Forbidden && await Authorize().ConfigureAwait(false))
            response = await cluster.Request<TRequest, TReply>(GetResourcePath(resource), method, data, authenticationHeaders)
                                    .ConfigureAwait(continueOnCapturedContext: false);

         logger.Trace($"Request for [{resource}] with data [{data}] resulted in response status [{response.Code}] and reply [{response.Reply}].");

         return response.Reply;
      }

      private static string GetResourcePath(string resource) => updateServerRoot + resource;

      private Task<bool> Register()
      {
         lock (registrationLock)
         {
            // A new attempt starts only if none exists, the last one faulted, or it finished with
            // false; a running or successful attempt is reused.
            if (registration == null || registration.IsFaulted || (registration.IsCompleted && !registration.Result))
            {
               logger.Debug("Spooler updater not registered ... registering.");

               // Registration counts as successful only on 200 OK.
               registration = Task.Run(async () => await cluster.Request<Registration, string>(GetResourcePath("register"), Method.POST, new Registration(configuration.SpoolerId), null)
                                                                .ConfigureAwait(continueOnCapturedContext: false) is var reply && reply.Code == HttpStatusCode.OK);
            }

            return registration;
         }
      }

      private async Task<bool> Authorize()
      {
         lock (authorizationLock)
         {
            if (authorization == null || authorization.IsFaulted || (authorization.IsCompleted && !authorization.Result))
            {
               logger.Debug("Spooler updater not authorized ... authorizing.");

               authorization = serverProxy.AuthorizeInIms();
            }
         }

         // Awaited after leaving the lock, so callers don't hold it while the authorization is
         // pending.
         return await authorization.ConfigureAwait(false);
      }

      /// <summary>
      /// Nothing is checked while an update is running; otherwise it sends the heartbeat, then
      /// fetches the expected state, and calls Update only when both return true. Exceptions are
      /// logged so the timer still gets rescheduled below.
      /// </summary>
      private async void HeartBeat(object state)
      {
         logger.Debug("Starting update verification.");

         try
         {
            if (updateManifest.UpdateStatus != UpdateStatus.Updating && await CheckForUpdate().ConfigureAwait(false) && await GetUpdate().ConfigureAwait(false))
               Update();
         }
         catch (Exception e)
         {
            logger.Error(e, "Failed to verify update, will retry in the next heartbeat interval.");
         }

         // Rearms the one-shot timer for a single run after GetNextTick.
         heartBeatTimer?.Change(GetNextTick(), Timeout.InfiniteTimeSpan);
      }

      private async Task<bool> CheckForUpdate()
      {
         var versionFromServer = await Request<object, string>("heartbeat", Method.PUT).ConfigureAwait(false);

         if (versionFromServer == null)
         {
            logger.Info("Could not reach server for hearbeat, will retry in the next heartbeat interval.");
            return false;
         }

         // Equal ids mean nothing to do; any other id, including one differing from an empty local
         // id, moves on to the expected-state fetch.
         if (updateManifest.Id == versionFromServer)
         {
            logger.Info("Spooler is up to date. Current version: [" + updateManifest.ApplicationInfo.Version + "].");
            return false;
         }

         if (!string.IsNullOrEmpty(updateManifest.Id))
            logger.Info("Spooler is not up to date. Current version: [" + updateManifest.ApplicationInfo.Version + "].");

         // Reports the current state with a cleared (null) status before the expected state is
         // fetched.
         await ChangeStatus(updateManifest).ConfigureAwait(false);

         return true;
      }

      private async Task<bool> GetUpdate()
      {
         var newManifest = await Request<object, UpdateManifest>("expected-state", Method.GET).ConfigureAwait(false);

         if (newManifest == null)
         {
            logger.Debug("Unable to download expected state from IMS.");
            return false;
         }

         // Returns true only when a newer version needs installing and its archive is present and
         // verified; otherwise the state is merged and reported as Prepared.
         if (updateManifest.UpdateRequired(newManifest))
         {
            ChangeStatus(updateManifest.WithUpdate(newManifest), UpdateStatus.Preparing);

            ReportEvent(LogLevel.Debug, "Newer version [" + newManifest.ApplicationInfo.Version + "] detected, preparing update.");
            logger.Info($"Current version [{updateManifest.ApplicationInfo}] need to be updated to [{newManifest.ApplicationInfo}]");

            if (await DownloadNewVersion(newManifest).ConfigureAwait(false) == false)
            {
               ReportEvent(LogLevel.Error, "Unable to download version [" + newManifest.ApplicationInfo.Version + "].");
               return false;
            }

            updateManifest = updateManifest.WithUpdate(newManifest);
            return true;
         }

         updateManifest = updateManifest.WithUpdate(newManifest);
         ChangeStatus(updateManifest, UpdateStatus.Prepared);
         return false;
      }

      public async Task ChangeStatus(UpdateManifest reportedManifest, UpdateStatus? updateStatus = null)
      {
         // Overwrites the status on the passed manifest itself, with null clearing it, so
         // reporting the live manifest also changes what HeartBeat and GetNextTick read.
         reportedManifest.UpdateStatus = updateStatus;

         logger.Debug($"Reporting current FSP State - version [{reportedManifest.ApplicationInfo}], [{reportedManifest.UpdateStatus}].");

         await Request<UpdateManifest, string>("actual-state", Method.PUT, reportedManifest).ConfigureAwait(false);
      }

      public void ReportEvent(LogLevel logLevel, string message)
      {
         // Events are dropped while the updater is disabled in configuration.
         if (updaterConfiguration.Enabled == false)
            return;

         // Fire-and-forget, so the caller never waits for or sees the outcome of the POST.
         Task.Run(async () =>
         {
            var @event = new Event(logLevel, message);

            logger.Debug($"Posting event [{@event}].");

            await Request<Event, string>("event", Method.POST, @event).ConfigureAwait(false);
         });
      }

      private TimeSpan GetNextTick()
      {
         // Shortens the wait so the next heartbeat lands on the transition. With a 5-minute
         // interval and a transition 2 minutes away while Preparing, it returns about 2 minutes;
         // otherwise it returns the full interval.
         if (updateManifest.UpdateStatus == UpdateStatus.Preparing && updateManifest.Transition != null &&  DateTime.Now.Add(updaterConfiguration.HeartBeatInterval)>TransitionTime)
            return TransitionTime - DateTime.Now;
         return updaterConfiguration.HeartBeatInterval;
      }

      private async Task<bool> DownloadNewVersion(UpdateManifest newManifest)
      {
         if (Directory.Exists(PathForNewVersions) == false)
            Directory.CreateDirectory(PathForNewVersions);

         var versionToDownload = newManifest.ApplicationInfo;
         var downloadPath = GetPath(versionToDownload);

         // An archive already in place for this version is reused as is, without another download
         // or checksum.
         if (File.Exists(downloadPath))
         {
            logger.Debug($"Spooler version [{versionToDownload}] is already downloaded. Skipping download.");
            return true;
         }

         return await DownloadVersion(versionToDownload, downloadPath).ConfigureAwait(false);
      }

      /// <summary>
      /// One zip per version, named from the ApplicationInfo's string form, inside the Updates
      /// folder.
      /// </summary>
      private string GetPath(ApplicationInfo versionToDownload) => Path.Combine(PathForNewVersions, versionToDownload + ".zip");

      private async Task<bool> DownloadVersion(ApplicationInfo versionToDownload, string downloadPath)
      {
         try
         {
            logger.Info($"Downloading version [{versionToDownload}]");

            // Downloads to the final path first; the checksum is compared only afterwards.
            cluster.DownloadFile(GetResourcePath($"artifacts/applications/{versionToDownload.Name}/{versionToDownload.Version}"), downloadPath, authenticationHeaders);

            logger.Debug($"Requesting checksum for [{versionToDownload}].");

            var checkSumFromIms = await Request<object, CheckSum>($"artifacts/applications/{versionToDownload.Name}/{versionToDownload.Version}/metadata", Method.GET).ConfigureAwait(false);

            var downloadedCheckSum = ComputeCheckSum(downloadPath);

            // Both size and MD5 come from the CheckSum type and are compared with its == operator.
            if (checkSumFromIms == downloadedCheckSum)
               return true;

            // A mismatching archive is removed so the next attempt downloads it again instead of
            // reusing it.
            File.Delete(downloadPath);
            logger.Error($"Spooler version [{versionToDownload}] metadata checksum mismatch, it was deleted.");
         }
         catch (Exception e)
         {
            logger.Error(e, $"Failed to download Spooler version [{versionToDownload}].");
         }

         // Reached on mismatch or on any exception during download or checksum fetch.
         return false;
      }

      private static CheckSum ComputeCheckSum(string path)
      {
         var fileInfo = new FileInfo(path);

         string hash;

         using (var md5 = MD5.Create())
         using (var stream = File.OpenRead(path))
         {
            // BitConverter gives uppercase hex pairs joined by dashes, so bytes AB 01 become
            // "AB-01", then "AB01".
            hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
         }

         return new CheckSum(fileInfo.Length, hash);
      }

      private bool Unpack()
      {
         var versionToUnpack = updateManifest.PlannedUpdate;

         var path = GetPath(versionToUnpack);
         // Each version is unpacked into its own folder, "Spooler <version>", under the service
         // path.
         var destinationPath = Path.Combine(spoolerServicePath, $"Spooler {versionToUnpack.Version}");

         logger.Info($"Unpacking version [{versionToUnpack}] into [{destinationPath}]");

         try
         {
            // Any earlier copy is wiped first, which lets ExtractToFile create every file fresh.
            if (Directory.Exists(destinationPath))
               Directory.Delete(destinationPath, true);

            using (var stream = File.OpenRead(path))
            {
               var zipArchive = new ZipArchive(stream);
               var archivePathToSpooler = "Service/Spooler " + versionToUnpack.Version + "/";
               // Matches entries whose name contains "Service/Spooler <version>/" anywhere. If
               // there are none, the whole archive is extracted as is.
               var spoolerServiceEntries = zipArchive.Entries.Where(e => e.FullName.Contains(archivePathToSpooler)).ToList();
               if (spoolerServiceEntries.Any())
               {
                  UnpackFromSpoolerDirectory(spoolerServiceEntries, archivePathToSpooler, destinationPath);
               }
               else
               {
                  zipArchive.ExtractToDirectory(destinationPath);
               }
            }
         }
         catch (Exception e)
         {
            logger.Error(e, "Error occured during unpacking of Spooler version [" + path + "] into folder [" + destinationPath + "]");
            return false;
         }

         return true;
      }

      private void Update()
      {
         // Not due yet, so the update waits for a later heartbeat, and GetNextTick can shorten
         // that wait to hit the transition time.
         if (TransitionTime > DateTime.Now)
            return;

         if (Unpack() == false)
         {
            // Failed is written on the live manifest, so later heartbeats check for updates again.
            ChangeStatus(updateManifest, UpdateStatus.Failed);
            ReportEvent(LogLevel.Error, "Unable to unpack new package for version [" + updateManifest.ApplicationInfo.Version + "].");
            return;
         }

         // Updating is written on the live manifest, so HeartBeat skips all checks unless the
         // start later sets Failed.
         ChangeStatus(updateManifest, UpdateStatus.Updating);

         logger.Info($"Starting update to [{updateManifest.ApplicationInfo}] [{updateManifest.Transition.Type}:{TransitionTime}].");

         Task.Run(async () =>
         {
            // The callback completes this task with true or false to report whether the new
            // version started.
            var updateCompleted = new RemoteTask();

            triggerUpdate.Invoke(updateCompleted);

            if (await updateCompleted.Task.ConfigureAwait(false) == false)
            {
               ReportEvent(LogLevel.Error, $"Error during FlexiSpooler {updateManifest.PlannedUpdate} start.");
               ChangeStatus(updateManifest, UpdateStatus.Failed);
               return;
            }

            ReportEvent(LogLevel.Info, $"FlexiSpooler {updateManifest.PlannedUpdate} sucessfully started.");
         });
      }

      private static void UnpackFromSpoolerDirectory(IEnumerable<ZipArchiveEntry> spoolerEntries, string archivePathToSpooler, string destinationPath)
      {
         var destinationRoot = Path.GetFullPath(destinationPath);
         // A trailing separator makes a sibling such as "Spooler 20" fail the prefix test for
         // "Spooler 2".
         if (destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString()) == false)
            destinationRoot += Path.DirectorySeparatorChar;

         foreach (var entry in spoolerEntries)
         {
            // Zero-length entries are skipped, which covers directory entries and also empty
            // files.
            if (entry.Length == 0)
            {
               continue;
            }
            // Removes the archive prefix, so "Service/Spooler 2.1/bin/a.dll" becomes "bin/a.dll"
            // under the destination.
            var fileName = Path.GetFullPath(Path.Combine(destinationPath, entry.FullName.Replace(archivePathToSpooler, "")));
            // An entry that resolves outside the destination aborts the whole unpack; Unpack
            // catches the exception and reports failure.
            if (fileName.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase) == false)
               throw new IOException($"Archive entry [{entry.FullName}] would be extracted outside of [{destinationPath}].");
            var dirPath = Path.GetDirectoryName(fileName);
            if (Directory.Exists(dirPath) == false)
               Directory.CreateDirectory(dirPath);
            entry.ExtractToFile(fileName);
         }
      }

      public void Dispose()
      {
         // Clearing the callback and timer stops further rescheduling; a later Initialize creates
         // a new timer.
         triggerUpdate = null;
         heartBeatTimer?.Dispose();
         heartBeatTimer = null;
      }
   }
}
