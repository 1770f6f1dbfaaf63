using System.Collections.Generic;
using System.Linq;
using Ipp.Core.Helpers;

namespace Ipp.Core.Printers.Attributes {
    public static class PrinterResolutions {
        /// <summary>
        /// Six square resolutions in rising order. Order matters because DefaultResolution and
        /// DefaultResolutionAsBytes both take the first entry, 150 by 150 dpi. The list is shared
        /// and clears on the first Add, so adding one resolution anywhere leaves only that one and
        /// makes it the default.
        /// </summary>
        public static readonly ICollection<Resolution> SupportedResolutions = ClearOnFirstAddList<Resolution>.Create(
            new Resolution(150, 150, Metric.Dpi),
            new Resolution(180, 180, Metric.Dpi),
            new Resolution(300, 300, Metric.Dpi),
            new Resolution(360, 360, Metric.Dpi),
            new Resolution(600, 600, Metric.Dpi),
            new Resolution(720, 720, Metric.Dpi)
            );

        /// <summary>
        /// First() throws InvalidOperationException if every entry has been removed from the shared
        /// list.
        /// </summary>
        public static Resolution DefaultResolution { get { return SupportedResolutions.First(); } }

        /// <summary>
        /// Encodes each resolution into its nine-byte form on every read; the result is a new list,
        /// so changing it does not touch SupportedResolutions.
        /// </summary>
        public static List<byte[]> SupportedResolutionsAsBytes {
            get {
                return
                    SupportedResolutions.Select(r => r.GetResolutionAsBytes()).ToList();
            }
        }

        public static byte[] DefaultResolutionAsBytes {
            get {
                return
                    SupportedResolutions.First().GetResolutionAsBytes();
            }
        }
    }
}
