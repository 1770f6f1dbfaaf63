/*
 * Returns the rewritten text of an XcptInJob for a print request.
 */
using Common;
using Contracts;

namespace JobModifier
{
    public interface IXcptModifier
    {
        string ModifyXcpt(XcptInJob xcpt, PrintRequest request);
    }
}
