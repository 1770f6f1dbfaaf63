/*
 * HTTP authentication options; None is zero, so it is the default.
 */
namespace Contracts
{
    public enum HttpAuthenticationMethod
    {
        None,
        AzureActiveDirectory
    }
}
