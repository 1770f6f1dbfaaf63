/*
 * Exposes the out-of-band keyword as one shared static string.
 */
using System;

namespace Ipp.Core.Printers.Attributes {
    public class PrinterGeolocation {

        public static readonly String OutOfBand = "out-of-band";
    }
}
