using System;
using System.Collections.Generic;
using Ipp.Core.Helpers;

namespace Ipp.Core.Printers.Attributes {
    public static class PrinterIcons {
        /// <summary>
        /// Builds a new list on each call, so edits by one caller never reach another. Each entry
        /// is protocol, then "://", then host, then a fixed image path. Nothing checks the parts,
        /// and string concatenation turns a null part into an empty one.
        /// </summary>
        public static ICollection<String> GetPrinterIcons(String host, String protocol) {
            return ClearOnFirstAddList<String>.Create(protocol + "://"+ host +"/Images/icon48.png", protocol + "://" + host + "/Images/icon128.png", protocol + "://" + host + "/Images/icon512.png");
        }
    }
}
