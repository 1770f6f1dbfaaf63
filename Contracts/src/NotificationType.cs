/*
 * Three notification severities, numbered 0 to 2, with Info as the default.
 */
namespace Contracts
{
    public enum NotificationType
    {
        Info,
        Warning,
        Error
    }
}
