/*
 * Builds the list of header modification groups for one print request.
 */
using System.Collections.Generic;
using Contracts;

namespace JobModifier
{
    public interface IHeaderModificationFactory
    {
        List<IHeaderModificationGroup> Create(PrintRequest request);
    }
}
