/*
 * Converts any value to the UTF-8 bytes of its Newtonsoft.Json text and back, so configuration
 * dictionaries can be encrypted and stored as raw bytes.
 */
using System.Text;
using Newtonsoft.Json;

namespace Configuration
{
    internal static class BinarySerializer
    {
        public static byte[] Serialize<TData>(TData data)
        {
            var json = JsonConvert.SerializeObject(data);
            return Encoding.UTF8.GetBytes(json);
        }

        public static TData Deserialize<TData>(byte[] serializedData)
        {
            var json = Encoding.UTF8.GetString(serializedData);
            return JsonConvert.DeserializeObject<TData>(json);
        }
    }
}
