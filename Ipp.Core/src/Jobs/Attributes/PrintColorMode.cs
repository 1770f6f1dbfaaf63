using System;

namespace Ipp.Core.Jobs.Attributes {
    /// <summary>
    /// These are const, unlike the static readonly strings in JobStateReasons, so they are copied
    /// into callers at compile time and can serve as switch labels.
    /// </summary>
    public class PrintColorMode {
        public const String Auto = "auto";
        public const String AutoMonochrome = "auto-monochrome";
        public const String Monochrome = "monochrome";
        public const String Color = "color";
    }
}
