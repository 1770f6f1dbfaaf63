using System.Collections.Generic;

namespace Contracts
{
    /// <summary>
    ///     A place in the network that discovery found: its addresses, its type and its attributes
    ///     (such as "current" or "spooling").
    /// </summary>
    public class NetworkEntry
    {
        public string Id;

        public string Name;

        public string[] Ips;

        public NetworkEntryType Type;

        public Dictionary<string, string> Attributes;
    }
}
