/*
 * A client whose set of server addresses can be replaced while it runs.
 */
namespace Evnefen
{
    using System.Collections.Generic;

    public interface IClientCluster : IClient
    {
        void UpdateServerAddresses(IEnumerable<string> serverAddresses);
    }
}
