/*
 * Lists two transport choices, tcp and ipc, under lowercase names.
 */
namespace Evnefen
{
    public enum Protocol
    {
        tcp,
        ipc
    }
}
