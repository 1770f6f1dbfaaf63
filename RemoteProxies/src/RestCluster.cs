/*
 * Sends REST requests and file downloads over HTTPS to one of the addresses in the current
 * location configuration, reusing a single lazily created RestSharp client. Request builds a JSON
 * request and hands it to ExecuteRequest, which calls SendRequest. On a transport error,
 * ExecuteRequest rebuilds the client for each configured address in turn until one answers. The
 * client field is shared state, so whichever address was last tried stays in use for later calls,
 * including DownloadFile. Creating a client also replaces the process-wide certificate validation
 * callback, chosen by the HTTP configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Threading;
using Configuration;
using Common;
using Newtonsoft.Json;
using NLog;
using RestSharp;
using RestSharp.Serializers;

namespace RemoteProxies
{
    public class RestCluster : IRestCluster
    {
        private readonly IUpdaterConfiguration updaterConfiguration;
        private readonly ILocationConfiguration locationConfiguration;
        private readonly IHttpConfiguration httpConfiguration;
        private readonly RestSharp.Serializers.JsonSerializer serializer;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Null until the first Request or DownloadFile call; CreateRestClient replaces it whenever
        /// failover tries another address.
        /// </summary>
        private IRestClient client;

        public RestCluster(IUpdaterConfiguration updaterConfiguration, ILocationConfiguration locationConfiguration,
            IHttpConfiguration httpConfiguration)
        {
            this.updaterConfiguration = updaterConfiguration;
            this.locationConfiguration = locationConfiguration;
            this.httpConfiguration = httpConfiguration;
            serializer = new RestSharp.Serializers.JsonSerializer();
        }

        public async Task<HttpResponse<TReply>> Request<TRequest, TReply>(string resource, Method method, TRequest data = null,
            Dictionary<string, string> headers = null) where TRequest : class
        {
            if (client == null)
            {
                // First throws on an empty address list, so at least one address must be
                // configured before the first call.
                client = CreateRestClient(locationConfiguration.Current.Addresses.First());
            }

            var request = new RestRequest(resource, method)
            {
                JsonSerializer = serializer,
            };

            if (headers != null)
            {
                foreach (var header in headers)
                {
                    request.AddHeader(header.Key, header.Value);
                }
            }
            if (data != null)
            {
                request.AddJsonBody(data);
            }

            var response = await ExecuteRequest(request).ConfigureAwait(false);

            TReply reply = default(TReply);

            // Only a 200 produces a reply; a 201 or 404, for example, leaves Reply at its default
            // (null for reference types), while Code still carries the status.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // String replies get the raw body with no JSON parsing; casting through object is
                // what lets a string become the generic TReply.
                reply = typeof(TReply) == typeof(string) ? (TReply)(object)response.Content : JsonConvert.DeserializeObject<TReply>(response.Content);
            }

            return new HttpResponse<TReply>(response.StatusCode, reply);
        }

        private IRestClient CreateRestClient(string address)
        {
            if (httpConfiguration.IgnoreCertificateChainError)
            {
                // ServicePointManager is process-wide, so this callback governs every HTTPS
                // connection made through it in the process, not only this client.
                ServicePointManager.ServerCertificateValidationCallback = delegate (
                    object sender,
                    X509Certificate certificate,
                    X509Chain chain,
                    SslPolicyErrors errors)
                {
                    // Clears only the chain-error flag: errors of ChainErrors plus NameMismatch
                    // leave NameMismatch, so that certificate is still rejected.
                    return (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None;
                };
            }
            else
            {
                ServicePointManager.ServerCertificateValidationCallback = delegate (
                    object sender,
                    X509Certificate certificate,
                    X509Chain chain,
                    SslPolicyErrors errors)
                {
                    return ServerCertificateValidation.CertificateValidationSucceeded(errors, certificate);
                };
            }

            var fullAddress = $"https://{address}:{updaterConfiguration.Port}";
            // Timeout is in whole milliseconds, so a 30 second setting becomes 30000 and any
            // sub-millisecond fraction is dropped by the int cast.
            return new RestClient(fullAddress + "/")
            {
                Timeout = (int)httpConfiguration.Timeout.TotalMilliseconds,
            };
        }

        private async Task<IRestResponse> ExecuteRequest(IRestRequest request)
        {
            var response = await SendRequest(request).ConfigureAwait(false);
            // A completed exchange returns at once, whatever its HTTP code; only a transport-level
            // Error with a non-OK status goes on to failover.
            if (response.StatusCode == HttpStatusCode.OK ||
                response.ResponseStatus != ResponseStatus.Error)
            {
                return response;
            }

            if (locationConfiguration.Current.Addresses.Length > 1)
            {
                logger.Debug("Request failed. Trying other connections.");

                // The loop walks every address from the start, including the one that just failed,
                // and leaves client pointing at the last one tried.
                foreach (var address in locationConfiguration.Current.Addresses)
                {
                    client = CreateRestClient(address);
                    response = await SendRequest(request).ConfigureAwait(false);
                    if (response.StatusCode == HttpStatusCode.OK ||
                        response.ResponseStatus != ResponseStatus.Error) // if the server respond with some error, we wont find another connection that would respond differently
                    {
                        return response;
                    }
                }
            }

            // Reached when no address answered; the last response, with its Error status, goes
            // back to the caller.
            logger.Warn($"Unable to send request to [{client.BaseUrl + request.Resource}] - [{response.StatusCode} : {response.StatusDescription}].");
            return response;
        }

        private async Task<IRestResponse> SendRequest(IRestRequest request)
        {
            // FirstOrDefault gives null when the request has no body, which the interpolation logs
            // as an empty body.
            logger.Trace(
                $"Requesting {request.Resource} with body {request.Parameters.FirstOrDefault(p => p.Type == ParameterType.RequestBody)}");

            var response = await client.ExecuteTaskAsync(request).ConfigureAwait(false);

            logger.Trace(
                $"Response for request {request.Resource} was [{response.StatusCode}:{response.Content}]");

            return response;
        }

        public void DownloadFile(string resource, string path, Dictionary<string, string> headers = null)
        {
            if (client == null)
            {
                client = CreateRestClient(locationConfiguration.Current.Addresses.First());
            }

            // Unlike Request, this uses the current client directly, with no status check and no
            // failover to other addresses.
            var request = new RestRequest(resource, Method.GET);

            if (headers != null)
            {
                foreach (var header in headers)
                {
                    request.AddHeader(header.Key, header.Value);
                }
            }

            // FileMode.Create creates or truncates the file before the download starts, so a
            // failed download may still leave an empty or partial file at path.
            using (var file = new FileStream(path, FileMode.Create))
            {
                // ResponseWriter streams the body straight into the file instead of buffering it;
                // the file must stay open until DownloadData returns, which is why the using block
                // encloses the call.
                request.ResponseWriter = responseStream =>
                {
                    responseStream.CopyTo(file);
                };
                client.DownloadData(request);
            }
        }
    }

}
