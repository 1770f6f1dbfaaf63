/*
 * Hole-punch choices by edge and hole count, with Unset as member 0 and so the default.
 */
namespace Contracts
{
    public enum Punching
    {
        Unset,
        LeftTwoHoles,
        LeftThreeHoles,
        LeftFourHoles,
        RightTwoHoles,
        RightThreeHoles,
        RightFourHoles,
        TopTwoHoles,
        TopThreeHoles,
        TopFourHoles
    }
}
