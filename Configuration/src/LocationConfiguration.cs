/*
 * Keeps the known locations and the current one, loaded from and saved to locations.config as
 * JSON, with an optional backup copy. The IConfiguration constructor resolves the paths, reads the
 * file with retries, deserializes a temporary instance through the JSON constructor and copies its
 * state in. Update merges network entries and moves the current location, and Save writes the
 * state back. Setting CurrentLocationId through its setter raises LocationChanged on a thread-pool
 * task, while Load writes the field directly and raises nothing.
 */
namespace Configuration
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading.Tasks;
	using Common.Extensions;
	using Contracts;
	using Newtonsoft.Json;
	using NLog;

	public class LocationConfiguration : ILocationConfiguration
	{
		private string locationsPath;

		private readonly bool backupLocationsOnLoad;

		private string locationsBackupPath;

		private string currentLocationId;

		/// <summary>
		/// Holds the current location's Spooling at load time, copied onto every location that
		/// Update adds.
		/// </summary>
		private bool defaultSpooling;

		private readonly Logger logger = LogManager.GetCurrentClassLogger();

		private const int maxReadAttemptCount = 5;

		private readonly TimeSpan delayBetweenReads = TimeSpan.FromSeconds(1);

		public DiscoveryMode DiscoveryMode
		{
			get;
			set;
		}

		public Dictionary<string, Location> Locations
		{
			get;
			private set;
		}

		public string CurrentLocationId
		{
			get
			{
				return currentLocationId;
			}
			set
			{
				// Handlers run on a fire-and-forget task, so the setter returns before they do and
				// does not see their exceptions.
				if (currentLocationId != value)
				{
					logger.Debug("Current location id changed to [" + value + "].");
					currentLocationId = value;
					Task.Run(delegate
					{
						if (LocationChanged != null)
						{
							LocationChanged();
						}
					});
				}
			}
		}

		[JsonIgnore]
		public Location Current
		{
			get
			{
				// Throws KeyNotFoundException when the id is not a key, and ArgumentNullException
				// when the id is null.
				return Locations[CurrentLocationId];
			}
		}

		[JsonIgnore]
		public Action LocationChanged
		{
			get;
			set;
		}

		public LocationConfiguration(IConfiguration configuration)
		{
			backupLocationsOnLoad = configuration.BackupLocationsOnLoad;
			Load();
		}

		/// <summary>
		/// Json.NET uses this during Load. Only Locations, CurrentLocationId and DiscoveryMode of
		/// that instance are copied, so its backup flag and paths go unused.
		/// </summary>
		[JsonConstructor]
		public LocationConfiguration(Dictionary<string, Location> locations, string currentLocationId, bool backupLocations)
		{
			Locations = locations;
			CurrentLocationId = currentLocationId;
			defaultSpooling = Current.Spooling;
			backupLocationsOnLoad = backupLocations;
		}

		public void Update(List<NetworkEntry> networkEntries)
		{
			DiscoveryMode = DiscoveryMode.DhcpOption9;
			// The query is lazy and checks Locations for each item after earlier adds, so a
			// duplicate id in networkEntries is added once instead of throwing.
			foreach (Location location in from newLocation in networkEntries.Select(Location.FromNetworkEntry)
				where !Locations.ContainsKey(newLocation.Id)
				select newLocation)
			{
				logger.Debug($"Adding new location {location.Name} with {location.Addresses.Length} endpoints.");
				location.Spooling = defaultSpooling;
				Locations.Add(location.Id, location);
			}
			// The first entry with a current attribute names the new current location. Save runs
			// even when nothing changed.
			NetworkEntry networkEntry = networkEntries.FirstOrDefault((NetworkEntry l) => l.Attributes.ContainsKey("current"));
			string locationId = (networkEntry == null) ? null : Location.FromNetworkEntry(networkEntry).Id;
			if (locationId != null && locationId != CurrentLocationId)
			{
				CurrentLocationId = locationId;
				Locations.Remove("");
			}
			Save();
		}

		public void Load()
		{
			InitConfigPaths();
			// json is null when every read attempt fails. Deserializing null then throws or yields
			// null, and both cases end in the catch.
			string json = ReadLocalConfiguration(locationsPath);
			LocationConfiguration locationConfiguration;
			try
			{
				locationConfiguration = JsonConvert.DeserializeObject<LocationConfiguration>(json);
				if (locationConfiguration == null)
				{
					throw new InvalidOperationException("Locations config deserialized, but does not contain usable configuration.");
				}
				// A good load refreshes the backup; a failed backup write is only logged.
				if (backupLocationsOnLoad)
				{
					try
					{
						File.WriteAllText(locationsBackupPath, json);
						logger.Debug("Locations successfully loaded, backup created.");
					}
					catch (Exception backupException)
					{
						logger.Warn(backupException, "Locations loaded, but backup config creation failed.");
					}
				}
				else
				{
					logger.Debug("Locations successfully loaded.");
				}
			}
			catch (Exception ex)
			{
				if (backupLocationsOnLoad)
				{
					// Restores the main file from the backup. Any failure here rethrows the
					// backup's exception, not the original one.
					json = ReadLocalConfiguration(locationsBackupPath);
					try
					{
						locationConfiguration = JsonConvert.DeserializeObject<LocationConfiguration>(json);
						if (locationConfiguration == null)
						{
							throw new InvalidOperationException("Locations config backup deserialized, but does not contain usable configuration.");
						}
						File.WriteAllText(locationsPath, json);
						logger.Warn("Locations could not be deserialized, but locations backup successfully loaded and restored.");
					}
					catch (Exception backupLoadException)
					{
						logger.Error(backupLoadException, "Locations backup could not be deserialized.");
						throw;
					}
				}
				else
				{
					logger.Error(ex, "Neither locations nor locations backup could be deserialized");
					throw;
				}
			}
			Locations = locationConfiguration.Locations;
			currentLocationId = locationConfiguration.CurrentLocationId;
			// Current must resolve here, so a file whose current id is missing from its locations
			// throws.
			defaultSpooling = Current.Spooling;
			DiscoveryMode = locationConfiguration.DiscoveryMode;
			logger.Info($"Locations loaded. [{this}].");
		}

		private string ReadLocalConfiguration(string configPath)
		{
			int attempt = 0;
			// Five attempts in all, with a one-second wait after each empty or failed read, so
			// about five seconds pass before it gives up and returns null.
			while (attempt++ != maxReadAttemptCount)
			{
				try
				{
					string json = File.ReadAllText(configPath);
					if (string.IsNullOrEmpty(json))
					{
						logger.Warn($"File with locations is empty. Attempt [{attempt}/{maxReadAttemptCount}]");
						Task.Delay(delayBetweenReads).Wait();
						continue;
					}
					return json;
				}
				catch (Exception exception)
				{
					logger.Error(exception, $"Locations could not be loaded. Attempt [{attempt}/{maxReadAttemptCount}]");
					Task.Delay(delayBetweenReads).Wait();
					if (attempt == maxReadAttemptCount)
					{
						break;
					}
				}
			}
			return null;
		}

		private void InitConfigPaths()
		{
			string locationsFile = "locations.config";
			string locationsBackupFile = "locations.config.bak";
			// Paths are relative to the working directory, with a second try two levels up. Either
			// file existing is enough, so a lone backup can still be used when backups are
			// enabled.
			if (!File.Exists(locationsFile) && !File.Exists(locationsBackupFile))
			{
				locationsFile = "../../" + locationsFile;
				locationsBackupFile = "../../" + locationsBackupFile;
				if (!File.Exists(locationsFile) && !File.Exists(locationsBackupFile))
				{
					string message = "Config file and its backup does not exist.";
					logger.Error(message);
					throw new FileNotFoundException(message);
				}
			}
			locationsPath = locationsFile;
			locationsBackupPath = locationsBackupFile;
		}

		public void Save()
		{
			// Writes only to locationsPath, which Load sets; failures are logged, not thrown.
			string contents = JsonConvert.SerializeObject(this, new JsonSerializerSettings().IgnoreDictionaryKeys());
			try
			{
				File.WriteAllText(locationsPath, contents);
				logger.Debug($"Locations Saved. [{this}].");
			}
			catch (Exception exception)
			{
				logger.Warn(exception, $"Locations not saved. [{this}].");
			}
		}

		public override string ToString()
		{
			return "Location: current name: [" + CurrentLocationId + "], locations: [" + string.Join(Environment.NewLine, Locations);
		}
	}
}
