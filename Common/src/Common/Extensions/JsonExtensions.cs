/*
 * Sets up Json.NET to camel-case property names, leave dictionary keys unchanged and indent its
 * output. The extension changes the given settings in place and returns the same instance, so
 * calls can be chained.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Common.Extensions
{
	public static class JsonExtensions
	{
		/// <summary>
		/// Sets serializer to keep dictionary keys unchanged both during serialization and deserialization process and to indent the output.
		/// </summary>
		/// <returns>The modified settings.</returns>
		/// <param name="settings">Json serializer settings.</param>
		public static JsonSerializerSettings IgnoreDictionaryKeys(this JsonSerializerSettings settings)
		{
			settings.ContractResolver = new CamelCaseExceptDictionaryKeysResolver();

			settings.Formatting = Formatting.Indented;

			return settings;
		}
	}


	public class CamelCaseExceptDictionaryKeysResolver : CamelCasePropertyNamesContractResolver
	{
		protected override JsonDictionaryContract CreateDictionaryContract(Type objectType)
		{
			var contract = base.CreateDictionaryContract(objectType);

			// Overrides the camel-casing the base resolver applies to dictionary keys: a key
			// "PrinterName" stays "PrinterName", while a property PrinterName is still written as
			// "printerName".
			contract.DictionaryKeyResolver = propertyName => propertyName;

			return contract;
		}
	}
}
