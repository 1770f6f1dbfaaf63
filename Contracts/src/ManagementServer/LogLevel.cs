/*
 * Log severities, numbered from Debug (0) to Error (3), each serialized under its upper-case
 * EnumMember string.
 */
using System.Runtime.Serialization;

namespace Contracts.ManagementServer
{
    public enum LogLevel
    {
        [EnumMember(Value = "DEBUG")]
        Debug,

        [EnumMember(Value = "INFO")]
        Info,

        [EnumMember(Value = "WARN")]
        Warn,

        [EnumMember(Value = "ERROR")]
        Error
    }
}
