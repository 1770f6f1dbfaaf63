/*
 * Fold styles with explicit values; Unset, zero, is the default.
 */
namespace Contracts
{
    public enum Folding
    {
        Unset = 0,
        InHalf = 1,
        InHalfAllTogether = 2,
        Letter = 3,
        ZShaped = 4
    }
}
