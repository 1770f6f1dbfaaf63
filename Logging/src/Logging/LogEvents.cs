/*
 * Disk space event codes, numbered 1, 2 and 3 in declared order.
 */
namespace Logging
{
    public enum LogEvents
    {
        DiskSpaceAvailable = 1,
        DiskSpaceNotAvailable,
        DiskSpaceRunningLow
    }
}
