/*
 * Turns assignments to the ConfigurationChanged property into subscriptions. An Action<string[]>
 * assigned through the adapter is combined into the notifier's delegate, so each assignment adds a
 * handler rather than replacing one.
 */
using System;
using Castle.Components.DictionaryAdapter;

namespace Configuration.Attributes
{
	public class NotifyConfigurationChangedAttribute : DictionaryBehaviorAttribute, IDictionaryPropertySetter, IDictionaryBehavior, IPropertyDescriptorInitializer
	{
		public IConfigurationChangeNotifier ConfigurationChangeNotifier
		{
			get;
			set;
		}

		public bool SetPropertyValue(IDictionaryAdapter dictionaryAdapter, string key, ref object value, PropertyDescriptor property)
		{
			if (value is Action<string[]> action && ConfigurationChangeNotifier != null)
			{
				ConfigurationChangeNotifier.ConfigurationChanged = (Action<string[]>)Delegate.Combine(ConfigurationChangeNotifier.ConfigurationChanged, action);
			}
			// Returning false keeps the delegate out of the adapter's dictionary.
			return false;
		}

		public void Initialize(PropertyDescriptor propertyDescriptor, object[] behaviors)
		{
			propertyDescriptor.Fetch = false;
		}
	}
}
