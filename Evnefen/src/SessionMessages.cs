/*
 * Precomputes the wire bytes of each SessionMessage name with its first letter lowered, so
 * StopReconnecting becomes stopReconnecting. Bytes then serves them by enum value.
 */
namespace Evnefen
{
    using System;

    internal static class SessionMessages
    {
        private static readonly byte[][] messages;

        static SessionMessages()
        {
            // Indexing by numeric value requires the enum values to run from 0 to count minus 1.
            // Callers share these arrays and must not modify them.
            messages = new byte[Enum.GetValues(typeof(SessionMessage)).Length][];
            foreach (var type in Enum.GetValues(typeof(SessionMessage)))
            {
                messages[(int)type] = GetMessageBytes(type.ToString());
            }
        }

        public static byte[] Bytes(this SessionMessage message) => messages[(int)message];

        private static byte[] GetMessageBytes(string message)
        {
            message = char.ToLowerInvariant(message[0]) + message.Substring(1); // "Goodbye" => "goodbye"
            return message.Bytes();
        }
    }
}
