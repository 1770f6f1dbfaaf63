using System;
using System.Linq;
using Ipp.Core.Helpers;

namespace Ipp.Core.Printers.Attributes {
    /// <summary>
    /// A mutable value type: assignment and reads from a collection give independent copies, so
    /// setting Feed on a copy leaves the original unchanged.
    /// </summary>
    public struct Resolution {
        public Resolution(Int32 x, Int32 y, Metric metric)
            : this() {
            Feed = x;
            CrossFeed = y;
            Metric = metric;
        }

        public Int32 Feed { get; set; }
        public Int32 CrossFeed { get; set; }
        public Metric Metric { get; set; }

        /// <summary>
        /// Produces nine bytes: four big-endian bytes for Feed, four for CrossFeed and one byte
        /// holding the Metric enum value cast to byte. For 300 by 300 the first eight bytes are 00
        /// 00 01 2C 00 00 01 2C.
        /// </summary>
        public byte[] GetResolutionAsBytes() {
            return
                EndianParser.ConvertInt32ToBigEndian(Feed)
                    .Concat(EndianParser.ConvertInt32ToBigEndian(CrossFeed))
                    .Concat(new byte[] { (byte)Metric })
                    .ToArray();
        }

        public static Resolution GetResolutionFromBytes(byte[] array) {
            // Accepts longer arrays and ignores everything after index 8; null or shorter input
            // throws before any parsing.
            if (array == null || array.Length < 9) {
                throw new ArgumentException("Array does not have 9 bytes to parse IPP resolution");
            }
            return new Resolution {
                Feed = EndianParser.ParseInt32BigEndian(array, 0),
                CrossFeed = EndianParser.ParseInt32BigEndian(array, 4),
                Metric = GetMetric(array[8])
            };
        }

        /// <summary>
        /// Only 3 and 4 are recognized; every other byte, including 0, maps to Unknown rather than
        /// throwing.
        /// </summary>
        private static Metric GetMetric(byte value) {
            switch(value) {
            case 3:
                 return Attributes.Metric.Dpi;
            case 4:
                return Attributes.Metric.Dpc;
            default:
                return Attributes.Metric.Unknown;
            }
        }
    }
}
