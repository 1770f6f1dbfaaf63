using System.Collections.Generic;

namespace Contracts
{
    /// <summary>
    ///     How a client signs in to the HTTP server: the method and the values it needs (sent to a
    ///     client that was refused, in the Authentication-Configuration header).
    /// </summary>
    public class HttpAuthenticationConfiguration
    {
        public HttpAuthenticationMethod Method;

        public Dictionary<string, string> Parameters;

        public HttpAuthenticationConfiguration(HttpAuthenticationMethod method, Dictionary<string, string> parameters)
        {
            Method = method;
            Parameters = parameters;
        }
    }
}
