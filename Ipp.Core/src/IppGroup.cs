/*
 * Holds one group of IPP attributes and collections. Both lists start empty, so callers can add to
 * them right away.
 */
using System.Collections.Generic;

namespace Ipp.Core
{
    public class IppGroup
    {
        public IppGroup()
        {
            Attributes = new List<IppAttribute>();
            Collections = new List<IppCollection>();
        }

        public List<IppAttribute> Attributes { get; set; }
        public List<IppCollection> Collections { get; set; }
    }
}
