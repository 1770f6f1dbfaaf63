/*
 * One readonly instance field holding Basic; reading it needs an instance.
 */
using System;

namespace Ipp.Core.Printers.Attributes {
    public class UriAuthenticationSupported {

        public readonly String Basic = "Basic";
    }
}
