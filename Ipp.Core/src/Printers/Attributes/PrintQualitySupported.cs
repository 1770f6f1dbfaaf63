using System;
using System.Collections.Generic;
using Ipp.Core.Helpers;

namespace Ipp.Core.Printers.Attributes {
    public static class PrintQualitySupported {
        /// <summary>
        /// Shared and cleared on the first Add like the other capability lists, so adding one value
        /// drops all three defaults.
        /// </summary>
        public static readonly ICollection<Int32> Quality = ClearOnFirstAddList<Int32>.Create(3, 4, 5);
    }
}
