/*
 * Two transition kinds; they have no EnumMember attributes, so they carry no upper-case wire
 * strings.
 */
namespace Contracts.ManagementServer
{
    public enum TransitionType
    {
        Immediate,
        Scheduled
    }
}
