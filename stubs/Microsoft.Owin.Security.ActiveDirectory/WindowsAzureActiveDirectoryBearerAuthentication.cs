/*
 * Stand-in for Microsoft.Owin.Security.ActiveDirectory (bearer-token sign-in through the Azure
 * Active Directory service), which can't be had. It keeps what HttpServer calls and signs in
 * nobody: the extension adds no middleware, so no request carries a user and Web API's
 * authorization filters answer 401.
 */
using System.IdentityModel.Tokens;
using Owin;

namespace Microsoft.Owin.Security.ActiveDirectory
{
    public class WindowsAzureActiveDirectoryBearerAuthenticationOptions
    {
        public TokenValidationParameters TokenValidationParameters { get; set; }

        public string Tenant { get; set; }
    }

    public static class WindowsAzureActiveDirectoryBearerAuthenticationExtensions
    {
        public static IAppBuilder UseWindowsAzureActiveDirectoryBearerAuthentication(this IAppBuilder app, WindowsAzureActiveDirectoryBearerAuthenticationOptions options)
        {
            return app;
        }
    }
}
