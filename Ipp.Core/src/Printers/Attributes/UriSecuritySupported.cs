/*
 * One readonly instance field holding tls; reading it needs an instance.
 */
using System;

namespace Ipp.Core.Printers.Attributes {
    public class UriSecuritySupported {

        public readonly String Tls = "tls";
    }
}
