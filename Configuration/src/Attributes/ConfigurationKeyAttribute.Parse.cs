/*
 * Converts raw configuration values into a property's type. Nullable types are unwrapped to their
 * underlying type first. The checks run in a fixed order, so the earlier branches take precedence.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using PropertyDescriptor = Castle.Components.DictionaryAdapter.PropertyDescriptor;

namespace Configuration.Attributes
{
	public partial class ConfigurationKeyAttribute
	{
		/// <summary>
		/// Turns a configuration value (null, a remote string, a default or a local JSON value: long, bool, string or array)
		/// into the type of the property.
		/// </summary>
		protected object Parse(PropertyDescriptor property, object value)
		{
			Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
			if (value == null)
			{
				// Null gives the default of a non-nullable value type (0 for int). A nullable or
				// reference type gets null.
				return type == property.PropertyType && type.IsValueType ? Activator.CreateInstance(type) : null;
			}
			if (value is JArray array)
			{
				return array.ToObject(property.PropertyType);
			}
			// A string on a property marked with a TypeConverter goes through that converter with
			// the invariant culture.
			if (value is string && property.Property.GetCustomAttributes(typeof(TypeConverterAttribute), true).Any())
			{
				return property.TypeConverter.ConvertFrom(null, CultureInfo.InvariantCulture, value);
			}
			if (type.IsInstanceOfType(value))
			{
				return value;
			}

			string text = Convert.ToString(value, CultureInfo.InvariantCulture);
			try
			{
				if (type.IsEnum)
				{
					// A long from JSON becomes the enum member with that number, and any other
					// value is parsed as text.
					return value is long number ? Enum.ToObject(type, number) : ParseEnum(text, type);
				}
				if (type == typeof(TimeSpan))
				{
					return ParseTimeSpan(text);
				}
				if (type == typeof(Guid))
				{
					return Guid.Parse(text);
				}
				if (type == typeof(string[]))
				{
					// For example, "a, b,,c" yields a, b and c.
					return text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
				}
				return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
			}
			catch (Exception e) when (!(e is ArgumentException))
			{
				throw new ArgumentException($"Unable to convert [{text}] of property [{Key}] to [{type}].", e);
			}
		}
	}
}
