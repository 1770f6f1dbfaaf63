using System;

namespace Ipp.Core.Printers.Attributes {
    /// <summary>
    /// These values are instance fields, not static, so reading one needs a PrinterKind instance;
    /// each is readonly and fixed when the object is built.
    /// </summary>
    public class PrinterKind {

        public readonly String Disc = "disc";
        public readonly String Document = "document";
        public readonly String Label = "label";
        public readonly String LargeFormat = "large-format";
    }
}
