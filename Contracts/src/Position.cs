/*
 * Nine grid placements numbered row by row, from TopLeft at 0 to BottomRight at 8.
 */
namespace Contracts
{
    public enum Position
    {
        TopLeft,
        TopCenter,
        TopRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight
    }
}
