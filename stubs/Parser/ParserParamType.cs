// Stand-in for the maker's native job parser (namespace Parser), which can't be had: the types of its parameters.
namespace Parser
{
    public enum ParserParamType
    {
        PT_STRING,
        PT_INT,
    }
}
