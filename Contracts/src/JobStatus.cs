/*
 * Job states, each serialized under the upper-case string that its EnumMember attribute gives.
 */
using System.Runtime.Serialization;

namespace Contracts
{
    public enum JobStatus
    {
        /// <summary>
        /// Accepted is member 0, so it is also the default value.
        /// </summary>
        [EnumMember(Value = "ACCEPTED")]
        Accepted,
        [EnumMember(Value = "PRINTED")]
        Printed,
        [EnumMember(Value = "PRINTING")]
        Printing,
        [EnumMember(Value = "PENDING")]
        Pending,
        [EnumMember(Value = "REQUEUED")]
        Requeued,
        [EnumMember(Value = "CANCELED")]
        Canceled
    }
}
