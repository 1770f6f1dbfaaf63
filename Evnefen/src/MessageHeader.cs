/*
 * Header of a message that Json.NET serializes. Id and Service are written as CorrelationId and
 * Address, and IsValid is not written.
 */
using Newtonsoft.Json;

namespace Evnefen
{
    internal class MessageHeader
    {
        public readonly MessageType Type;

        [JsonProperty(PropertyName = "CorrelationId")]
        public readonly int Id;

        [JsonProperty(PropertyName = "Address")]
        public readonly string Service;

        public MessageHeader(MessageType type, int id, string service)
        {
            Type = type;
            Id = id;
            Service = service;
        }

        /// <summary>
        /// Message and Request headers need a Service, and every other type is valid with or
        /// without one.
        /// </summary>
        [JsonIgnore]
        internal bool IsValid => (Type != MessageType.Message && Type != MessageType.Request) || (Service != null);
    }
}
