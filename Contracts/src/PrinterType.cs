/*
 * Three printer types; DeeGreen is member 0, so it is the default.
 */
namespace Contracts
{
    public enum PrinterType
    {
        DeeGreen,
        DeeRed,
        DeeBlue
    }
}
