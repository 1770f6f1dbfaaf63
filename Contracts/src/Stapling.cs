/*
 * Stapling choices by position and staple count; Unset is member 0 and so the default.
 */
namespace Contracts
{
    public enum Stapling
    {
        Unset,
        TopLeftOneStaple,
        TopRightOneStaple,
        TopTwoStaples,
        LeftTwoStaples,
        RightTwoStaples
    }
}
