/*
 * Replaces the standard authorization failure with one that carries a hint. When Web API rejects
 * an unauthorized request, the filter lets the base AuthorizeAttribute build the usual 401
 * response. It then attaches the Azure Active Directory settings from the injected security
 * configuration to that response, in a custom header. The header value is the serialized
 * configuration as JSON, then encoded. A client can read this header to learn where and how to get
 * a token.
 */
namespace HttpServer
{
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Web.Http;
    using System.Web.Http.Controllers;
    using Configuration;

    using Contracts;

    using Common;
    using Common.Extensions;
    using Newtonsoft.Json;

    /// <summary>
    /// Filter for authorization unauthorized requests with descriptive error.
    /// </summary>
    public class AuthorizeWithResponseFilter : AuthorizeAttribute
    {
        /// <summary>
        /// The _security configuration.
        /// </summary>
        private readonly ISecurityConfiguration securityConfiguration;

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthorizeWithResponseFilter"/> class.
        /// </summary>
        /// <param name="securityConfiguration">
        /// The security configuration.
        /// </param>
        public AuthorizeWithResponseFilter(ISecurityConfiguration securityConfiguration)
        {
            this.securityConfiguration = securityConfiguration;
        }

        /// <inheritdoc />
        protected override void HandleUnauthorizedRequest(HttpActionContext actionContext)
        {
            // The four Azure settings are copied from the security configuration into a dictionary
            // on each failed request, so changes to the configuration show up on the next
            // rejection.
            var httpAuthenticationConfiguration = new HttpAuthenticationConfiguration(HttpAuthenticationMethod.AzureActiveDirectory,
                new Dictionary<string, string>
                {
                    { "AzureApplicationIdUri", securityConfiguration.AzureApplicationIdUri },
                    { "AzureNativeClientId", securityConfiguration.AzureNativeClientId },
                    { "AzureNativeClientRedirectUri", securityConfiguration.AzureNativeClientRedirectUri},
                    { "AzureActiveDirectoryAuthorizationEndpoint", securityConfiguration.AzureActiveDirectoryAuthorizationEndpoint},
                });
            // The base call must come first: it creates actionContext.Response, and the header
            // below is added to that response object.
            base.HandleUnauthorizedRequest(actionContext);
            // TryAddWithoutValidation skips header-format checks, which an encoded JSON value
            // might otherwise fail. The serializer settings are adjusted by IgnoreDictionaryKeys
            // before serializing.
            actionContext.Response.Headers.TryAddWithoutValidation("Authentication-Configuration",
            JsonConvert.SerializeObject(httpAuthenticationConfiguration, new JsonSerializerSettings().IgnoreDictionaryKeys()).Base64Encode());
        }
    }
}
