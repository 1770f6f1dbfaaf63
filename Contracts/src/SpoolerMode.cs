/*
 * Spooler modes; Client is 0, so an unset field reads Client, not Unknown.
 */
namespace Contracts
{
    public enum SpoolerMode
    {
        Client,
        Server,
        Unknown
    }
}
