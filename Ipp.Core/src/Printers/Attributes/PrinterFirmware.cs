using System;
using System.Collections.Generic;
using System.Text;
using Ipp.Core.Helpers;

namespace Ipp.Core.Printers.Attributes {
    public static class PrinterFirmware {
        /// <summary>
        /// Each list holds five entries in matching order, so position links a name to its
        /// versions; an Add or Remove on one list that is not mirrored in the other two breaks that
        /// pairing.
        /// </summary>
        public static readonly ICollection<String> PrinterFirmwareName = ClearOnFirstAddList<string>.Create("TorleTecSafeQAP", "AirPrint", "IPP", "JPEG", "PDF");
        public static readonly ICollection<String> PrinterFirmwareStringVersion = ClearOnFirstAddList<string>.Create("6.0.0", "1.6", "2.0", "6.0", "1.7");
        /// <summary>
        /// These byte versions are the UTF-8 bytes of the bracketed text itself, not numeric
        /// values, so each array is as long as its string.
        /// </summary>
        public static readonly ICollection<byte[]> PrinterFirmwareVersion = ClearOnFirstAddList<byte[]>.Create(Encoding.UTF8.GetBytes("<060000>"), Encoding.UTF8.GetBytes("<0106>"), Encoding.UTF8.GetBytes("<0200>"), Encoding.UTF8.GetBytes("<0600>"), Encoding.UTF8.GetBytes("<0107>"));
    }
}
