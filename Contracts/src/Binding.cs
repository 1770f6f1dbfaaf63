/*
 * Binding edge choices with explicit values; Unset, zero, is the default.
 */
namespace Contracts
{
    public enum Binding
    {
        Unset = 0,
        Top = 1,
        Left = 2,
        Right = 3,
        LongEdge = 4,
        ShortEdge = 5
    }
}
