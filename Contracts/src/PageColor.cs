/*
 * Page color classes; Blank is 0 and so is the default value.
 */
namespace Contracts
{
    public enum PageColor
    {
        Blank,
        BlackAndWhite,
        Color
    }
}
