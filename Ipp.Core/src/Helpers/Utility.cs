namespace Ipp.Core.Helpers {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Stateless helpers. Most ConvertToByte overloads return byte[][], where each inner array is
    /// one encoded value of a possibly multi-valued attribute. The collection builders check their
    /// arguments before building an IppCollection.
    /// </summary>
    public static class Utility {
        /// <summary>
        /// Sets no Name on the result. The collection holds one attribute whose values are the
        /// given arrays, which may be an empty set.
        /// </summary>
        public static IppCollection CreateIppCollection(String attributeName, IppTag ippTag, params byte[][] values) {
            if (attributeName == null) {
                throw new ArgumentNullException("attributeName");
            }

            return new IppCollection {
                Attributes = new List<IppAttribute>() {
                    new IppAttribute(ippTag, attributeName, values)
                }
            };
        }

        public static IppCollection CreateIppCollection(String collectionName, IList<IppCollection> innerCollections) {
            if (collectionName == null) {
                throw new ArgumentNullException("collectionName");
            }
            if (innerCollections == null) {
                throw new ArgumentNullException("innerCollections");
            }
            // Rejecting null elements up front keeps holes out of the list. The elements are then
            // added by reference, not cloned.
            if (innerCollections.Contains(null)) {
                throw new ArgumentException("innerCollection containes null element");
            }

            var result = new IppCollection {
                Name = collectionName
            };
            // AddRange relies on IppCollection starting with a non-null IppCollections list.
            result.IppCollections.AddRange(innerCollections);

            return result;
        }

        public static IppCollection CreateIppCollection(String collectionName, IppCollection collection) {
            if (collectionName == null) {
                throw new ArgumentNullException("collectionName");
            }
            if (collection == null) {
                throw new ArgumentNullException("collection");
            }

            // A collection initializer on IppCollections calls Add on the list the new object
            // already owns, so that list must exist before this runs.
            return new IppCollection {
                Name = collectionName,
                IppCollections = { collection }
            };
        }

        /// <summary>
        /// Equal ends are allowed; 1 to 5 gives 00 00 00 01 00 00 00 05.
        /// </summary>
        public static byte[] ConvertRangeToByte(Int32 from, Int32 to) {
            if (from > to) {
                throw new ArgumentException(String.Format("from value can't be bigger than to value, from: {0}, to: {1}", from, to));
            }
            byte[] fromAsBytes = EndianParser.ConvertInt32ToBigEndian(from);
            byte[] toAsBytes = EndianParser.ConvertInt32ToBigEndian(to);
            return fromAsBytes.Concat(toAsBytes).ToArray();
        }

        public static Jobs.Range ConvertRangeFromByte(byte[] range) {
            if (range.Length != 8) {
                throw new ArgumentException(String.Format("Range byte array lenght has to be 8. Currently is: [{0}]", range.Length));
            }

            var from = EndianParser.ParseInt32BigEndian(range, 0);
            var to = EndianParser.ParseInt32BigEndian(range, 4);

            // Both ends are always set here, so this Range never has a null end; this path does
            // not check that from is at most to.
            return new Jobs.Range(from, to);
        }

        public static byte[][] ConvertToByte(IList<String> values) {
            if (values == null) {
                throw new ArgumentNullException("values");
            }
  
            // Each string becomes its UTF-8 bytes with no terminator or length prefix; a null
            // element throws from Encoding.UTF8.GetBytes.
            return values.Select(v => Encoding.UTF8.GetBytes(v)).ToArray();
        }

        public static byte[][] ConvertToByte(IEnumerable<String> values) {
            if(values == null) {
                throw new ArgumentNullException("values");
            }

            return values.Select(v => Encoding.UTF8.GetBytes(v)).ToArray();
        }
        public static byte[][] ConvertToByte(IEnumerable<int> values) {
            // Builds the sequence into a list once, which makes overload resolution pick the
            // IList<Int32> version that does the encoding.
            return ConvertToByte(values.ToList());
        }

        public static byte[][] ConvertToByte(IList<Int32> values) {
            if(values == null) {
                throw new ArgumentNullException("values");
            }

            return values.Select(EndianParser.ConvertInt32ToBigEndian).ToArray();
        }

        public static byte[][] ConvertToByte(IEnumerable<Int16> values) {
            if (values == null) {
                throw new ArgumentNullException("values");
            }

            return values.Select(EndianParser.ConvertShort16ToBigEndian).ToArray();
        }

        public static byte[][] ConvertToByte(IList<byte[]> values) {
            if (values == null) {
                throw new ArgumentNullException("values");
            }
            // Copies only the outer array; the inner byte arrays are the same objects as in
            // values.
            return values.ToArray();
        }

        public static byte[][] ConvertToByte(params String[] values) {
            // A single string argument lands here as a one-element array, which is how Job's
            // string getters build their values.
            return ConvertToByte(new List<String>(values));
        }

        public static byte[] ConvertToByte(RangeOfIntegers values) {
            return ConvertRangeToByte(values.Min, values.Max);
        }

        public static byte[][] ConvertToByte(params Int32[] values) {
            // This overload has no null check, so a null array throws from Select; a single Int32
            // yields one four-byte array.
            return values.Select(x => EndianParser.ConvertInt32ToBigEndian(x)).ToArray();
        }

        /// <summary>
        /// Always one byte: 01 for true and 00 for false.
        /// </summary>
        public static byte[] ConvertToByte(Boolean expression) {
            if(expression) {
                return new byte[] { 0x01 };
            }

            return new byte[] {0x00};
        }

        public static IppCollection CopyCollectionChangeName(IppCollection source, String name) {
            if (source == null) {
                throw new ArgumentNullException("source");
            }
            if (name == null) {
                throw new ArgumentNullException("name");
            }

            // The new name is set on the object ShallowCopy returns rather than on source.
            var copy = source.ShallowCopy();
            copy.Name = name;
            return copy;
        }
    }
}
