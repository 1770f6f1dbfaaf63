/*
 * Turns message payloads into UTF-8 JSON with Json.NET and back, passing byte arrays through
 * unchanged in both directions.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Evnefen
{
    public class JsonSerializer : IDataSerializer
    {
        public JsonSerializer()
        {
            // Sets Json.NET's process-wide defaults, so every JsonConvert call writes enums as
            // strings, uses camelCase names and omits nulls. Each new instance sets them again.
            JsonConvert.DefaultSettings = () =>
                new JsonSerializerSettings
                {
                    Converters = { new StringEnumConverter() },
                    ContractResolver = new CamelCasePropertyNamesContractResolver(),
                    NullValueHandling = NullValueHandling.Ignore
                };
        }

        public byte[] Serialize(object data)
        {
            // A byte[] is returned as is rather than encoded as a JSON string.
            return (data as byte[] ?? JsonConvert.SerializeObject(data).Bytes());
        }

        public object Deserialize(byte[] data, Type type)
        {
            return type == typeof(byte[]) ? data : JsonConvert.DeserializeObject(data.String(), type);
        }

        public T Deserialize<T>(byte[] data)
        {
            return typeof(T) == typeof(byte[]) ? (T)(object)data : JsonConvert.DeserializeObject<T>(data.String());
        }
    }
}
