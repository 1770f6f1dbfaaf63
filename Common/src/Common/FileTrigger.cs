/*
 * Watches a folder for the trigger file of one FileTriggerId. When the file appears (or is already
 * there when watching starts) it is removed and the triggered action is called with a RemoteTask
 * that the action completes when it is done.
 */
using System;
using System.Collections.Generic;
using System.IO;

using NLog;

using SpoolerInterface;

namespace Common
{
	public class FileTrigger : IDisposable
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		public static readonly IReadOnlyDictionary<FileTriggerId, string> TriggerFilenames = new Dictionary<FileTriggerId, string>
		{
			{ FileTriggerId.RestartService, "restart.trigger" },
			{ FileTriggerId.Update, "update.trigger" },
		};

		private readonly object triggering = new object();

		private FileSystemWatcher watcher;

		private Action<RemoteTask> triggered;

		private string triggerPath;

		public bool Initialize(Action<RemoteTask> triggered, string folder, FileTriggerId id = FileTriggerId.RestartService)
		{
			try
			{
				this.triggered = triggered;
				triggerPath = Path.Combine(folder, TriggerFilenames[id]);
				watcher = new FileSystemWatcher(folder, TriggerFilenames[id]);
				watcher.Created += (sender, args) => Trigger();
				watcher.Renamed += (sender, args) => Trigger();
				watcher.EnableRaisingEvents = true;
				logger.Debug($"Watching for trigger file [{triggerPath}].");
				Trigger();
				return true;
			}
			catch (Exception e)
			{
				logger.Error(e, $"Cannot watch folder [{folder}] for trigger [{id}].");
				return false;
			}
		}

		private void Trigger()
		{
			lock (triggering)
			{
				if (!File.Exists(triggerPath))
				{
					return;
				}

				File.Delete(triggerPath);
			}

			logger.Info($"Trigger file [{triggerPath}] detected.");
			triggered(new RemoteTask());
		}

		public void Dispose()
		{
			watcher?.Dispose();
			watcher = null;
		}
	}
}
