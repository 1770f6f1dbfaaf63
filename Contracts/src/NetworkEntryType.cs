/*
 * Three network entry kinds; NrgGroup is member 0, so it is the default value.
 */
namespace Contracts
{
    public enum NetworkEntryType
    {
        NrgGroup,
        DefaultFlexiSpooler,
        System
    }
}
