/*
 * Holds an IPP collection that can nest attributes and further collections under an optional name.
 * ToString walks this tree recursively and indents each nesting level by two more tabs. Only the
 * parameterless constructor creates both lists. Every other constructor sets just one list and
 * leaves the other null, and ToString skips a null list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ipp.Core.Helpers;

namespace Ipp.Core
{
    public class IppCollection
    {
        public IppCollection()
        {
            Attributes = new List<IppAttribute>();
            IppCollections = new List<IppCollection>();
        }

        /// <summary>
        /// IppCollections stays null here.
        /// </summary>
        public IppCollection(params IppAttribute[] attr)
        {
            Attributes = attr.ToList();
        }

        /// <summary>
        /// Attributes stays null here.
        /// </summary>
        public IppCollection(params IppCollection[] coll)
        {
            IppCollections = coll.ToList();
        }

        public IppCollection(string name, List<IppCollection> coll)
        {
            Name = name;
            IppCollections = coll;
        }

        public string Name { get; set; }
        public List<IppAttribute> Attributes { get; set; }
        public List<IppCollection> IppCollections { get; set; }

        /// <summary>
        /// The copy shares the same list instances, so adding an attribute through either object
        /// changes both.
        /// </summary>
        public IppCollection ShallowCopy()
        {
            return new IppCollection
            {
                Attributes = Attributes,
                IppCollections = IppCollections,
                Name = Name
            };
        }

        public override string ToString()
        {
            return ToString(0);
        }

        /// <summary>
        /// Children are printed at indent + 2: one tab for the "Attributes:" or "Collections:"
        /// heading and one more beneath it. For example, with indent 0 the headings get one tab and
        /// the attribute lines get two.
        /// </summary>
        public string ToString(int indent)
        {
            var line = System.Environment.NewLine;
            var indntString = new string('\t', indent);
            var s = new StringBuilder();
            s.Append(indntString).Append("Collection:").Append(line);
            s.Append(indntString + "\tName : " + Name + line);
            if (Attributes != null)
            {
                s.Append(indntString + "\tAttributes: " + line);
                foreach (var attribute in Attributes) s.Append(attribute.ToString(indent + 2));
            }

            if (IppCollections != null)
            {
                s.Append(indntString + "\tCollections: " + line);
                foreach (var ippColl in IppCollections) s.Append(ippColl.ToString(indent + 2));
            }

            return s.ToString();
        }
    }
}
