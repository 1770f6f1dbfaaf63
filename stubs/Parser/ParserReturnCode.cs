// Stand-in for the maker's native job parser (namespace Parser), which can't be had: its return codes.
// Negative codes are errors.
namespace Parser
{
    public enum ParserReturnCode
    {
        InvalidHandle = -1,
        OK = 0,
    }
}
