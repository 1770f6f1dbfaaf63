/*
 * Helpers for configuration objects. They find the storage key behind a Castle dictionary-adapter
 * property, decode "code,"-prefixed encrypted strings, and choose the spooler mode from the
 * IsServer flag.
 */
using System;
using System.Linq;
using Castle.Components.DictionaryAdapter;
using Configuration.Attributes;
using Contracts;
using static Configuration.Attributes.ConfigurationKeyAttribute;

namespace Configuration
{
    public static class ConfigurationExtensions
    {
        public static string GetKey(this object configuration, string configurationProperty)
        {
            var adapter = configuration as IDictionaryAdapter;
            var property = adapter?.This.Properties[configurationProperty];

            var keyAttribute = property
                ?.Behaviors
                .OfType<ConfigurationKeyAttribute>()
                .FirstOrDefault();

            // Yields an empty string when the object is not a dictionary adapter or the property
            // has no ConfigurationKeyAttribute.
            return keyAttribute?.GetKey(adapter, "", property) ?? "";
        }
        public static string Decrypt(this string encrypted)
        {
            var codePrefix = "code,";
            // The prefix itself is not checked here; the first five characters are simply skipped.
            // Each number is a signed byte, e.g. "code,12,-5" gives bytes 12 and 251. Text outside
            // -128..127 makes sbyte.Parse throw.
            var encodedBytes = encrypted.Substring(codePrefix.Length).Split(',');
            var bytes = new byte[encodedBytes.Length];
            for (var i = 0; i < encodedBytes.Length; i++)
            {
                bytes[i] = (byte) sbyte.Parse(encodedBytes[i]);
            }
            var decrypted = DesCryptography.Decrypt(bytes);
            return System.Text.Encoding.UTF8.GetString(decrypted);
        }

        public static SpoolerMode GetSpoolerMode(this ICommonConfiguration commonConfiguration)
        {
            return (commonConfiguration.IsServer) ? SpoolerMode.Server : SpoolerMode.Client;
        }
    }
}
