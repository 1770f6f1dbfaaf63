using System;
using System.Collections.Generic;
using Ipp.Core.Helpers;

namespace Ipp.Core.Printers.Attributes {
    public class SidesSupported {
        public const String OneSided = "one-sided";
        public const String TwoSidedLongEdge = "two-sided-long-edge";
        public const String TwoSidedShortEdge = "two-sided-short-edge";

        /// <summary>
        /// Shared and cleared on the first Add; the constants above stay usable after the list is
        /// changed.
        /// </summary>
        public static readonly ICollection<string> Sides = ClearOnFirstAddList<string>.Create(
            OneSided,
            TwoSidedLongEdge,
            TwoSidedShortEdge
            );
    }
}
