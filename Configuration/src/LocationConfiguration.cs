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
			foreach (Location item in from newLocation in networkEntries.Select(Location.FromNetworkEntry)
				where !Locations.ContainsKey(newLocation.Id)
				select newLocation)
			{
				logger.Debug($"Adding new location {item.Name} with {item.Addresses.Length} endpoints.");
				item.Spooling = defaultSpooling;
				Locations.Add(item.Id, item);
			}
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
			string text = ReadLocalConfiguration(locationsPath);
			LocationConfiguration locationConfiguration;
			try
			{
				locationConfiguration = JsonConvert.DeserializeObject<LocationConfiguration>(text);
				if (locationConfiguration == null)
				{
					throw new InvalidOperationException("Locations config deserialized, but does not contain usable configuration.");
				}
				if (backupLocationsOnLoad)
				{
					try
					{
						File.WriteAllText(locationsBackupPath, text);
						logger.Debug("Locations successfully loaded, backup created.");
					}
					catch (Exception ex2)
					{
						logger.Warn(ex2, "Locations loaded, but backup config creation failed.");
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
					text = ReadLocalConfiguration(locationsBackupPath);
					try
					{
						locationConfiguration = JsonConvert.DeserializeObject<LocationConfiguration>(text);
						if (locationConfiguration == null)
						{
							throw new InvalidOperationException("Locations config backup deserialized, but does not contain usable configuration.");
						}
						File.WriteAllText(locationsPath, text);
						logger.Warn("Locations could not be deserialized, but locations backup successfully loaded and restored.");
					}
					catch (Exception exception2)
					{
						logger.Error(exception2, "Locations backup could not be deserialized.");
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
			defaultSpooling = Current.Spooling;
			DiscoveryMode = locationConfiguration.DiscoveryMode;
			logger.Info($"Locations loaded. [{this}].");
		}

		private string ReadLocalConfiguration(string configPath)
		{
			int num = 0;
			while (num++ != maxReadAttemptCount)
			{
				try
				{
					string text = File.ReadAllText(configPath);
					if (string.IsNullOrEmpty(text))
					{
						logger.Warn($"File with locations is empty. Attempt [{num}/{maxReadAttemptCount}]");
						Task.Delay(delayBetweenReads).Wait();
						continue;
					}
					return text;
				}
				catch (Exception exception)
				{
					logger.Error(exception, $"Locations could not be loaded. Attempt [{num}/{maxReadAttemptCount}]");
					Task.Delay(delayBetweenReads).Wait();
					if (num == maxReadAttemptCount)
					{
						break;
					}
				}
			}
			return null;
		}

		private void InitConfigPaths()
		{
			string text = "locations.config";
			string text2 = "locations.config.bak";
			if (!File.Exists(text) && !File.Exists(text2))
			{
				text = "../../" + text;
				text2 = "../../" + text2;
				if (!File.Exists(text) && !File.Exists(text2))
				{
					string text3 = "Config file and its backup does not exist.";
					logger.Error(text3);
					throw new FileNotFoundException(text3);
				}
			}
			locationsPath = text;
			locationsBackupPath = text2;
		}

		public void Save()
		{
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
