/*
 * Abstraction over the REST transport: a typed request that returns a status plus an optional
 * reply, and a GET that streams a resource into a file.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RestSharp;

namespace RemoteProxies
{
    public interface IRestCluster
    {
        Task<HttpResponse<TReply>> Request<TRequest, TReply>(string resource, Method method, TRequest data = null, Dictionary<string, string> headers = null) where TRequest : class;

        void DownloadFile(string resource, string path, Dictionary<string, string> headers = null);
    }
}
