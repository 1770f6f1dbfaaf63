/*
 * Lists job data languages, with catch-all values Other, Automatic, OctetStream and Undefined;
 * numbering is implicit, so member order fixes each value.
 */
namespace Contracts
{
    public enum JobLanguage
    {
        /// <summary>
        /// Pjl is value zero, so an uninitialized JobLanguage reads as Pjl, not Undefined.
        /// </summary>
        Pjl,
        Pcl,
        PclXl,
        HpGl,
        Emf,
        PostScript,
        Pdf,
        Prescribe,
        Rtl,
        Pcl3Gui,
        PclXlVu,
        HiperC,
        Qpdl,
        Escp,
        Rpcs,
        Cpca,
        Zimf,
        Xps,
        Tiff,
        Cgm,
        OceJob,
        Rpdl,
        Splc,
        ZjStream,
        Xpif,
        /// <summary>
        ///     Job Definition Format
        /// </summary>
        Jdf,
        Spl,
        /// <summary>
        ///     Epson Job Language
        /// </summary>
        Ejl,
        Other,
        PaginatedHp,
        Nt,
        Ntf,
        Automatic,
        OctetStream,
        Undefined,
    }
}
