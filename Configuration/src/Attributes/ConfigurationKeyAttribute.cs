/*
 * Resolves each property of a Castle DictionaryAdapter configuration interface. GetKey names the
 * key. GetPropertyValue takes the stored ConfigurationValue, has GetConfigurationValue pick local,
 * remote or DefaultValue, and passes the result to Parse. A required property with no usable
 * stored value and no default makes the getter block on remote initialization and then read the
 * key again. ParseEnum and ParseTimeSpan turn strings into enum members and time spans.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Castle.Components.DictionaryAdapter;
using Quartz;

namespace Configuration.Attributes
{
	public partial class ConfigurationKeyAttribute : DictionaryBehaviorAttribute, IDictionaryKeyBuilder, IDictionaryBehavior, IDictionaryPropertyGetter, IPropertyDescriptorInitializer
	{
		public string Key
		{
			get;
			set;
		}

		public object DefaultValue
		{
			get;
			set;
		}

		public bool IsRequired
		{
			get;
			set;
		}

		public bool IsOverridable
		{
			get;
			set;
		}

		public IRemoteConfigurationProvider RemoteConfigurationProvider { get; set; }

		public IConfigurationProvider ConfigurationProvider { get; set; }

		public IConfigurationPersistence ConfigurationPersistence { get; set; }

		public ConfigurationKeyAttribute()
		{
			IsRequired = true;
		}

		public virtual object GetPropertyValue(IDictionaryAdapter dictionaryAdapter, string valueKey, object storedValue, PropertyDescriptor property, bool ifExists)
		{
			object configurationValue = GetConfigurationValue(dictionaryAdapter, storedValue as ConfigurationValue);
			return Parse(property, configurationValue);
		}

		protected object GetConfigurationValue(IDictionaryAdapter dictionaryAdapter, ConfigurationValue configurationValue)
		{
			// Remote loading is forced only when nothing else can answer. Wait() blocks the getter
			// until loading ends, and a null ConfigurationProvider skips straight to the re-read.
			if (!CanUseStoredValue(configurationValue) && DefaultValue == null && IsRequired)
			{
				ConfigurationProvider?.InitializeRemoteConfiguration(RemoteConfigurationProvider, ConfigurationPersistence).Wait();
				configurationValue = dictionaryAdapter.ReadProperty(Key) as ConfigurationValue;
				if (configurationValue == null)
				{
					throw new ArgumentException("No valid value for [" + Key + "] found.");
				}
			}
			// Priority is a local value (when overridable and non-null), then the remote value,
			// then DefaultValue. Example: IsOverridable false, Local "x" and Remote "y" returns
			// "y".
			if (configurationValue == null || (!CanUseLocal(configurationValue) && !configurationValue.HasRemote))
			{
				return DefaultValue;
			}
			if (!CanUseLocal(configurationValue))
			{
				return configurationValue.Remote;
			}
			return configurationValue.Local;
		}

		/// <summary>
		/// A stored value is usable when it has a remote part, or a local part that CanUseLocal
		/// accepts; null is never usable.
		/// </summary>
		private bool CanUseStoredValue(ConfigurationValue configurationValue)
		{
			if (configurationValue != null)
			{
				if (!configurationValue.HasRemote)
				{
					return CanUseLocal(configurationValue);
				}
				return true;
			}
			return false;
		}

		private bool CanUseLocal(ConfigurationValue configurationValue)
		{
			if (configurationValue == null)
			{
				return false;
			}
			if (configurationValue.Local != null)
			{
				return IsOverridable;
			}
			return false;
		}

		protected object ParseEnum(string value, Type enumType)
		{
			if (string.Equals(value, "DOMAIN_USERNAME_FROM_CLIENT", StringComparison.InvariantCultureIgnoreCase))
			{
				value = "DOMAIN_USERNAME";
			}
			try
			{
				// Underscores are dropped and case is ignored, so DOMAIN_USERNAME matches
				// DomainUsername. Any failure, a null value included, is swallowed so the
				// EnumMember lookup can try.
				return Enum.Parse(enumType, value.Replace("_", ""), true);
			}
			catch
			{
			}
			// Compares the unstripped value with each member's EnumMember name, so
			// windowscertstore yields WindowsCertificationStore.
			Array values = Enum.GetValues(enumType);
			foreach (object item in values)
			{
				EnumMemberAttribute[] enumMemberAttributes = (EnumMemberAttribute[])enumType.GetField(item.ToString()).GetCustomAttributes(typeof(EnumMemberAttribute), inherit: true);
				EnumMemberAttribute enumMemberAttribute = enumMemberAttributes.FirstOrDefault();
				if (enumMemberAttribute != null && string.Equals(enumMemberAttribute.Value, value, StringComparison.OrdinalIgnoreCase))
				{
					return item;
				}
			}
			throw new ArgumentException($"No defined value for [{value}] in enum [{enumType}].");
		}

		private TimeSpan ParseTimeSpan(string configurationValue)
		{
			// The unit comes from the key, tested in this order: minutes, seconds, cron, otherwise
			// TimeSpan.Parse text such as 0:0:2.
			if (Key.IndexOf("minutes", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				if (!double.TryParse(configurationValue, out var minutes))
				{
					throw new ArgumentException("Unable to convert [" + configurationValue + "] of property [" + Key + "] to double.");
				}
				return TimeSpan.FromMinutes(minutes);
			}
			if (Key.IndexOf("seconds", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				if (!double.TryParse(configurationValue, out var seconds))
				{
					throw new ArgumentException("Unable to convert [" + configurationValue + "] of property [" + Key + "] to double.");
				}
				return TimeSpan.FromSeconds(seconds);
			}
			if (Key.IndexOf("cron", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				Random random = new Random();
				Regex regex = new Regex("_\\/(\\d+)");
				// Each _/N becomes R/N with a random R from 0 to N-1, so _/15 may become 7/15.
				string cronExpressionString = regex.Replace(configurationValue, (Match match) => random.Next(int.Parse(match.Groups[1].Value)) + "/" + match.Groups[1].Value);
				try
				{
					CronExpression cronExpression = new CronExpression(cronExpressionString);
					DateTimeOffset time = cronExpression.GetTimeAfter(DateTime.UtcNow).Value;
					// Returns half the gap between the next two firings, so a 15-minute rule gives
					// 7.5 minutes. A rule with no next firing time also ends in the
					// ArgumentException below.
					return TimeSpan.FromTicks((cronExpression.GetTimeAfter(time).Value - time).Ticks / 2);
				}
				catch (Exception ex)
				{
					throw new ArgumentException("Unable to convert [" + configurationValue + "] of property [" + Key + "] to cron rule, message: [" + ex.Message + "].");
				}
			}
			return TimeSpan.Parse(configurationValue);
		}

		public void Initialize(PropertyDescriptor propertyDescriptor, object[] behaviors)
		{
		}

		public string GetKey(IDictionaryAdapter dictionaryAdapter, string key, PropertyDescriptor property)
		{
			if (string.IsNullOrEmpty(Key))
			{
				// SpoolerId becomes spoolerId. The name is stored in Key, so later calls and
				// ParseTimeSpan see it.
				Key = char.ToLowerInvariant(property.PropertyName[0]) + property.PropertyName.Substring(1);
			}
			return Key;
		}
	}
}
