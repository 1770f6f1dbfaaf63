/*
 * Supplies LPR handlers per connection, and takes each one back when finished.
 */
using System.Net.Sockets;

namespace JobListener
{
    public interface ILprHandlerFactory
    {
        LprHandler Create();
        void Release(IHandler component);
    }
}
