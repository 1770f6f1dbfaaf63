/*
 * A streaming header rewriter is initialized per request, fed chunks through Modify, and then
 * asked for its leftover bytes.
 */
using Contracts;

namespace JobModifier
{
    public interface IHeaderModifier
    {
        byte[] Modify(byte[] inputBuffer);

        bool ModificationNeeded { get; }

        void Initialize(PrintRequest request);

        byte[] GetRestOfBuffer();
    }
}
