/*
 * Stand-in for System.IdentityModel.Tokens.TokenValidationParameters of the sign-in service's
 * token library: no served package holds it under this name with ValidAudience. It carries the
 * audience that HttpServer sets.
 */
namespace System.IdentityModel.Tokens
{
    public class TokenValidationParameters
    {
        public string ValidAudience { get; set; }
    }
}
