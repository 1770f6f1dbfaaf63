using System;
using System.Collections.Generic;
using Ipp.Core.Helpers;

namespace Ipp.Core.Printers.Attributes {
    public static class PrintScaling {
        public const String Auto = "auto";
        public const String AutoFit = "auto-fit";
        public const String Fill = "fill";
        public const String Fit = "fit";
        public const String None = "none";
        public const String NotSpecified = "not-specified";

        /// <summary>
        /// NotSpecified is defined above but left out, so this list never reports it as supported.
        /// </summary>
        public static readonly ICollection<String> ScalingSupported = ClearOnFirstAddList<String>.Create(
            Auto,
            AutoFit,
            Fill,
            Fit,
            None
            );
    }
}
