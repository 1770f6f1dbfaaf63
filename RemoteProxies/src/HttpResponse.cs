/*
 * Immutable pair of the HTTP status code and the decoded reply from one request.
 */
using System.Net;

namespace RemoteProxies
{
    public class HttpResponse<TReply>
    {
        public readonly HttpStatusCode Code;
        public readonly TReply Reply;

        public HttpResponse(HttpStatusCode code, TReply reply)
        {
            Code = code;
            Reply = reply;
        }
    }
}
