/*
 * Callback signature that is handed a Task<bool> named reconnecting.
 */
namespace Evnefen
{
    using System.Threading.Tasks;

    public delegate void ConnectionLost(Task<bool> reconnecting);
}
