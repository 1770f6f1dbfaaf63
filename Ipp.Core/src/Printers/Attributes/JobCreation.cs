/*
 * Supplies a static collection of fourteen job attribute names, such as copies, media, page-ranges
 * and sides. It is built by ClearOnFirstAddList.Create, and the readonly field does not stop
 * changes to the collection itself.
 */
using System.Collections.Generic;
using Ipp.Core.Helpers;

namespace Ipp.Core.Printers.Attributes
{
    public static class JobCreation
    {
        public static readonly ICollection<string> JobCreationAttributes = ClearOnFirstAddList<string>.Create
        (
            "copies",
            "ipp-attribute-fidelity",
            "job-name",
            "media",
            "media-col",
            "finishings",
            "orientation-requested",
            "multiple-document-handling",
            "page-ranges",
            "output-bin",
            "print-color-mode",
            "print-quality",
            "printer-resolution",
            "sides"
        );
    }
}
