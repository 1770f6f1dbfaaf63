/*
 * Supplies a static list of eight document MIME types, from plain text and PDF to PWG raster,
 * built by ClearOnFirstAddList.Create. The field is readonly, but the collection it exposes is
 * not.
 */
using System.Collections.Generic;
using Ipp.Core.Helpers;

namespace Ipp.Core.Printers.Attributes
{
    public static class DocumentFormat
    {
        public static readonly ICollection<string> DocumentFormatList = ClearOnFirstAddList<string>.Create
        (
            "text/plain",
            "application/pdf",
            "image/jpeg",
            "image/urf",
            "text/html",
            "application/postscript",
            "application/octet-stream",
            "image/pwg-raster"
        );
    }
}
