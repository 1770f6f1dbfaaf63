/*
 * One group holds its modifications, the line prefix where missing ones are inserted, and an
 * optional stop prefix.
 */
using System.Collections.Generic;

namespace JobModifier
{
    public interface IHeaderModificationGroup
    {
        List<HeaderModification> Modifications { get; }
        string InsertionLinePrefix { get; }
        string StopDoingModificationsAfterThis { get; }
    }
}
