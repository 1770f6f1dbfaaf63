/*
 * Converts objects to and from UTF-8 JSON for several serializer interfaces. A byte array is
 * passed through unchanged in both directions. The constructor replaces the process-wide
 * JsonConvert.DefaultSettings, so every JsonConvert call writes enums as strings, dates in ISO
 * format, and camel-case names except for dictionary keys, and leaves out null values.
 */
namespace RemoteProxies
{
    using System;
    using System.Text;
    using Common;
    using Common.Extensions;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Serialization;

    public class JsonSerializer : IIndentedSerializer, Evnefen.IDataSerializer, DocumentStore.IDataSerializer, RestSharp.Serializers.ISerializer
    {
        public JsonSerializer()
        {
            // This is global state: it also changes JsonConvert calls made anywhere else in the
            // process.
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings
            {
                Converters = { new StringEnumConverter(), new IsoDateTimeConverter() },
                ContractResolver = new CamelCaseExceptDictionaryKeysResolver(),
                NullValueHandling = NullValueHandling.Ignore
            };

            this.ContentType = "application/json";
        }

        public byte[] Serialize(object data)
        {
            // Raw bytes are returned as they are, not serialized as a JSON array.
            return data as byte[] ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
        }

        public byte[] SerializeIndented(object data)
        {
            return data as byte[] ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data, Formatting.Indented));
        }

        public object Deserialize(byte[] data, Type type)
        {
            // A byte[] target gets the input back without parsing.
            return type == typeof(byte[])
                ? (object)data
                : JsonConvert.DeserializeObject(Encoding.UTF8.GetString(data), type);
        }

        public T Deserialize<T>(byte[] data)
        {
            return typeof(T) == typeof(byte[])
                ? (T)((object)data)
                : JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
        }

        public string RootElement { get; set; }

        public string Namespace { get; set; }

        public string DateFormat { get; set; }

        public string ContentType { get; set; }

        /// <summary>
        /// This string form for RestSharp has no byte[] pass-through and no indented output.
        /// </summary>
        string RestSharp.Serializers.ISerializer.Serialize(object data)
        {
            return JsonConvert.SerializeObject(data);
        }
    }
}
