/*
 * Carries a controller identifier; Json.NET builds it through the marked constructor.
 */
using Newtonsoft.Json;

namespace Contracts
{
    public class ControllerInfo
    {
        public string Id;

        [JsonConstructor]
        public ControllerInfo(string id)
        {
            Id = id;
        }
    }
}
