/*
 * Three static keyword strings for printer state reasons, readable without creating an instance.
 */
using System;

namespace Ipp.Core.Printers.Attributes {
    public class PrinterStateReasons {
    
        public static readonly String None = "none";
        public static readonly String Shutdown = "shutdown";
        public static readonly String ServerErrorBusy = "server-error-busy";
    }
}
