/*
 * Operation outcomes numbered from 1, so the default value 0 names no member.
 */
namespace Contracts
{
    public enum ResultCode
    {
        Success = 1,
        PrinterNotAvailable = 2,
        Failure = 3,
        CancelledByUser = 4
    }
}
