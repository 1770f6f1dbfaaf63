/*
 * Side finishing choices; Unset is member 0 and so is the default.
 */
namespace Contracts
{
    public enum SideFinishingOption
    {
        Unset,
        Duplex,
        Simplex,
        DuplexLongEdge,
        DuplexShortEdge
    }
}
