/*
 * Update states serialized as upper-case strings; UpToDate's wire value uses underscores,
 * UP_TO_DATE.
 */
using System.Runtime.Serialization;

namespace Contracts.ManagementServer
{
    public enum UpdateStatus
    {
        [EnumMember(Value = "PENDING")]
        Pending,

        [EnumMember(Value = "UPDATING")]
        Updating,

        [EnumMember(Value = "FAILED")]
        Failed,

        [EnumMember(Value = "UP_TO_DATE")]
        UpToDate
    }
}
