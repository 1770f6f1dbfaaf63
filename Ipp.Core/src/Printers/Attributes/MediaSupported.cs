/*
 * Builds and caches the media attribute values a printer reports: one static table maps each
 * PageSize to its dimensions, margins, media type and source, and every public member reads that
 * table. Property getters fill a private field on first access and then return that same instance,
 * so callers share one object and any change they make persists. SupportedMediaReady and
 * MediaColReady also cache, but keyed on the last page-size filter passed in, and rebuild when a
 * different filter arrives. CreateIppCollection and CreateMediaSizeIppCollection turn one table
 * entry into IPP collections, with integers written as big-endian bytes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Ipp.Core.Helpers;
using Ipp.Core.Jobs.Enums;

namespace Ipp.Core.Printers.Attributes
{
    /// <summary> Contain media types and available paper formats. </summary>
    public static class MediaSupported
    {
        /// <summary> Names of the available paper formats. </summary>
        public static List<PageSize> AvailablePageSizes => mediaTypeDictionary.Keys.ToList();

        /// <summary>
        /// Master table that every list below is derived from, enumerated in dictionary order. A4
        /// and A3 carry four numeric values of 500 and named sources "tray-2" and "tray-3"; every
        /// other size has zeros and source "auto". All entries use type "stationery". Each entry
        /// takes its size from PaperSizes.List, so a PageSize added here needs a matching entry
        /// there.
        /// </summary>
        private static readonly Dictionary<PageSize, MediaTypeHolder> mediaTypeDictionary =
            new Dictionary<PageSize, MediaTypeHolder>
            {
                { PageSize.A4, new MediaTypeHolder(PaperSizes.List[PageSize.A4], 500, 500, 500, 500, "stationery", "tray-2") },
                { PageSize.A3, new MediaTypeHolder(PaperSizes.List[PageSize.A3], 500, 500, 500, 500, "stationery", "tray-3") },
                { PageSize.A0, new MediaTypeHolder(PaperSizes.List[PageSize.A0], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.A1, new MediaTypeHolder(PaperSizes.List[PageSize.A1], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.A2, new MediaTypeHolder(PaperSizes.List[PageSize.A2], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.A5, new MediaTypeHolder(PaperSizes.List[PageSize.A5], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.A6, new MediaTypeHolder(PaperSizes.List[PageSize.A6], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.B0, new MediaTypeHolder(PaperSizes.List[PageSize.B0], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.B1, new MediaTypeHolder(PaperSizes.List[PageSize.B1], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.B2, new MediaTypeHolder(PaperSizes.List[PageSize.B2], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.B3, new MediaTypeHolder(PaperSizes.List[PageSize.B3], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.B4, new MediaTypeHolder(PaperSizes.List[PageSize.B4], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.B5, new MediaTypeHolder(PaperSizes.List[PageSize.B5], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.B6, new MediaTypeHolder(PaperSizes.List[PageSize.B6], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.C0, new MediaTypeHolder(PaperSizes.List[PageSize.C0], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.C1, new MediaTypeHolder(PaperSizes.List[PageSize.C1], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.C2, new MediaTypeHolder(PaperSizes.List[PageSize.C2], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.C3, new MediaTypeHolder(PaperSizes.List[PageSize.C3], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.C4, new MediaTypeHolder(PaperSizes.List[PageSize.C4], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.C5, new MediaTypeHolder(PaperSizes.List[PageSize.C5], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.C6, new MediaTypeHolder(PaperSizes.List[PageSize.C6], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.S5x7, new MediaTypeHolder(PaperSizes.List[PageSize.S5x7], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.S6x9, new MediaTypeHolder(PaperSizes.List[PageSize.S6x9], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.S7x9, new MediaTypeHolder(PaperSizes.List[PageSize.S7x9], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.S9x11, new MediaTypeHolder(PaperSizes.List[PageSize.S9x11], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.S10x11, new MediaTypeHolder(PaperSizes.List[PageSize.S10x11], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.S10x13, new MediaTypeHolder(PaperSizes.List[PageSize.S10x13], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.S10x14, new MediaTypeHolder(PaperSizes.List[PageSize.S10x14], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.S10x15, new MediaTypeHolder(PaperSizes.List[PageSize.S10x15], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.S11x12, new MediaTypeHolder(PaperSizes.List[PageSize.S11x12], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.S11x15, new MediaTypeHolder(PaperSizes.List[PageSize.S11x15], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.S12x9, new MediaTypeHolder(PaperSizes.List[PageSize.S12x9], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.A2_4, new MediaTypeHolder(PaperSizes.List[PageSize.A2_4], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.ArchA, new MediaTypeHolder(PaperSizes.List[PageSize.ArchA], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.ArchB, new MediaTypeHolder(PaperSizes.List[PageSize.ArchB], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.ArchC, new MediaTypeHolder(PaperSizes.List[PageSize.ArchC], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.ArchD, new MediaTypeHolder(PaperSizes.List[PageSize.ArchD], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.ArchE2, new MediaTypeHolder(PaperSizes.List[PageSize.ArchE2], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.ArchE3, new MediaTypeHolder(PaperSizes.List[PageSize.ArchE3], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.ArchE, new MediaTypeHolder(PaperSizes.List[PageSize.ArchE], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.BPlus, new MediaTypeHolder(PaperSizes.List[PageSize.BPlus], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.C5_6, new MediaTypeHolder(PaperSizes.List[PageSize.C5_6], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.C, new MediaTypeHolder(PaperSizes.List[PageSize.C], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.D, new MediaTypeHolder(PaperSizes.List[PageSize.D], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.E, new MediaTypeHolder(PaperSizes.List[PageSize.E], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.Edp, new MediaTypeHolder(PaperSizes.List[PageSize.Edp], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.EurEdp, new MediaTypeHolder(PaperSizes.List[PageSize.EurEdp], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.Executive, new MediaTypeHolder(PaperSizes.List[PageSize.Executive], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.F, new MediaTypeHolder(PaperSizes.List[PageSize.F], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.FanfoldEur, new MediaTypeHolder(PaperSizes.List[PageSize.FanfoldEur], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.FanfoldUs, new MediaTypeHolder(PaperSizes.List[PageSize.FanfoldUs], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.Foolscap, new MediaTypeHolder(PaperSizes.List[PageSize.Foolscap], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.GovtLegal, new MediaTypeHolder(PaperSizes.List[PageSize.GovtLegal], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.GovtLetter, new MediaTypeHolder(PaperSizes.List[PageSize.GovtLetter], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.Index3x5, new MediaTypeHolder(PaperSizes.List[PageSize.Index3x5], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.Index4x6Ext, new MediaTypeHolder(PaperSizes.List[PageSize.Index4x6Ext], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.Index4x6, new MediaTypeHolder(PaperSizes.List[PageSize.Index4x6], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.Index5x8, new MediaTypeHolder(PaperSizes.List[PageSize.Index5x8], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.Invoice, new MediaTypeHolder(PaperSizes.List[PageSize.Invoice], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.Ledger, new MediaTypeHolder(PaperSizes.List[PageSize.Ledger], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.LegalExtra, new MediaTypeHolder(PaperSizes.List[PageSize.LegalExtra], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.Legal, new MediaTypeHolder(PaperSizes.List[PageSize.Legal], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.LetterExtra, new MediaTypeHolder(PaperSizes.List[PageSize.LetterExtra], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.LetterPlus, new MediaTypeHolder(PaperSizes.List[PageSize.LetterPlus], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.Letter, new MediaTypeHolder(PaperSizes.List[PageSize.Letter], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.Monarch, new MediaTypeHolder(PaperSizes.List[PageSize.Monarch], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.Number9, new MediaTypeHolder(PaperSizes.List[PageSize.Number9], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.Number10, new MediaTypeHolder(PaperSizes.List[PageSize.Number10], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.Number11, new MediaTypeHolder(PaperSizes.List[PageSize.Number11], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.Number12, new MediaTypeHolder(PaperSizes.List[PageSize.Number12], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.Number14, new MediaTypeHolder(PaperSizes.List[PageSize.Number14], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.Oficio, new MediaTypeHolder(PaperSizes.List[PageSize.Oficio], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.Personal, new MediaTypeHolder(PaperSizes.List[PageSize.Personal], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.Quarto, new MediaTypeHolder(PaperSizes.List[PageSize.Quarto], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.SuperA, new MediaTypeHolder(PaperSizes.List[PageSize.SuperA], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.SuperB, new MediaTypeHolder(PaperSizes.List[PageSize.SuperB], 0, 0, 0, 0, "stationery", "auto") },
                { PageSize.WideFormat, new MediaTypeHolder(PaperSizes.List[PageSize.WideFormat], 0, 0, 0, 0, "stationery", "auto") },
            };

        /// <summary>
        /// Lazily built cache for SupportedMediaTypes; null until the getter first runs.
        /// </summary>
        private static ICollection<string> supportedMediaTypes;

        /// <summary> Returns names of supported media types. </summary>
        public static ICollection<string> SupportedMediaTypes
        {
            // Result is one media name per table entry in dictionary order, followed by two
            // custom_min and custom_max entries built from PaperSizes.List.
            get
            {
                // Once built, the same collection is returned on every later call, including any
                // items a caller has added to it.
                if (supportedMediaTypes != null)
                    return supportedMediaTypes;

                // Built through the ClearOnFirstAddList factory rather than a plain list.
                supportedMediaTypes = ClearOnFirstAddList<string>.Create();

                // Duplicate media names are not filtered, so two entries sharing a name would both
                // appear.
                foreach (var value in mediaTypeDictionary.Values)
                {
                    supportedMediaTypes.Add(value.MediaName);
                }

                // custom min and max sizes
                var mediaSizeXMax = 0.0;
                // Maxima start at 0 and minima at double.MaxValue, so the first size seen replaces
                // both. These bounds scan every entry of PaperSizes.List, not just the sizes in
                // mediaTypeDictionary, unlike MediaSizeSupported, which scans only the table.
                var mediaSizeYMax = 0.0;
                var mediaSizeXMin = double.MaxValue;
                var mediaSizeYMin = double.MaxValue;

                // X and Y are tracked independently, so the min and max pairs need not come from
                // the same paper size.
                foreach (var pair in PaperSizes.List)
                {
                    if (mediaSizeXMax < pair.Value.XSize)
                        mediaSizeXMax = pair.Value.XSize;
                    if (mediaSizeYMax < pair.Value.YSize)
                        mediaSizeYMax = pair.Value.YSize;
                    if (mediaSizeXMin > pair.Value.XSize)
                        mediaSizeXMin = pair.Value.XSize;
                    if (mediaSizeYMin > pair.Value.YSize)
                        mediaSizeYMin = pair.Value.YSize;
                }

                // Each extreme is divided by 100 before formatting, as double arithmetic, so
                // fractional results are kept.
                var xMax = mediaSizeXMax / 100;
                var yMax = mediaSizeYMax / 100;
                var xMin = mediaSizeXMin / 100;
                var yMin = mediaSizeYMin / 100;

                // {0,2} sets a minimum field width of 2, not a number of decimals. string.Format
                // uses the current culture, so a culture with a comma decimal separator would give
                // "1,5"; the Replace turns it into "1.5". The suffix is always "mm".
                var customMin = string.Format("custom_min_{0,2}x{1,2}mm", xMin, yMin).Replace(',', '.');
                var customMax = string.Format("custom_max_{0,2}x{1,2}mm", xMax, yMax).Replace(',', '.');

                // The min name is added before the max name, so both come after all table names.
                supportedMediaTypes.Add(customMin);
                supportedMediaTypes.Add(customMax);

                return supportedMediaTypes;
            }
        }

        /// <summary> media-col-database attribute value. </summary>
        public static IList<IppCollection> MediaColDatabase
        {
            // Same lazy pattern as SupportedMediaTypes: the list is built once, then the cached
            // instance is returned.
            get
            {
                if (mediaColDatabase != null)
                    return mediaColDatabase;

                mediaColDatabase = new List<IppCollection>();

                foreach (var mediaType in mediaTypeDictionary.Values)
                {
                    // Each element is a full media collection named "media-col-database", with
                    // nested media-size, margins, type and source. There is one element for every
                    // table entry, with no page-size filter.
                    mediaColDatabase.Add(CreateIppCollection(mediaType, "media-col-database"));
                }

                return mediaColDatabase;
            }
        }

        /// <summary> media-size-supported attribute value. </summary>
        public static IList<IppCollection> MediaSizeSupported
        {
            // Lazy and cached like the other getters. The list holds one size-only collection per
            // table entry, plus a final entry giving the X and Y ranges.
            get
            {
                if (mediaSizeSupported != null)
                    return mediaSizeSupported;

                mediaSizeSupported = new List<IppCollection>();

                foreach (var mediaType in mediaTypeDictionary.Values)
                {
                    // Per-size collections carry only x-dimension and y-dimension, without margins
                    // or source.
                    mediaSizeSupported.Add(CreateMediaSizeIppCollection(mediaType, "media-size-supported"));
                }

                // Bounds come from the table's MediaSizeX and MediaSizeY, not from PaperSizes.List
                // as in SupportedMediaTypes, so the two can differ if PaperSizes.List holds sizes
                // the table lacks.
                SelectMinMaxMediaValues(out var mediaSizeXMin, out var mediaSizeXMax,
                    out var mediaSizeYMin, out var mediaSizeYMax);

                // The last element uses rangeOfInteger attributes (min to max) instead of single
                // integers, so consumers must not expect every element to have the same attribute
                // tags.
                var mediaSizeSupportedCollection = new IppCollection { Name = "media-size-supported" };
                mediaSizeSupportedCollection.Attributes.Add(new IppAttribute(IppTag.RangeOfInteger, "x-dimension", Utility
                    .ConvertRangeToByte(mediaSizeXMin, mediaSizeXMax)));
                mediaSizeSupportedCollection.Attributes.Add(new IppAttribute(IppTag.RangeOfInteger, "y-dimension", Utility
                    .ConvertRangeToByte(mediaSizeYMin, mediaSizeYMax)));
                mediaSizeSupported.Add(mediaSizeSupportedCollection);

                return mediaSizeSupported;
            }
        }
        /// <summary>
        /// Names of the member attributes that CreateIppCollection emits: four margins,
        /// media-source, media-type, and the nested media-size collection. Adding or removing an
        /// attribute there should be mirrored here. As a public readonly collection, its contents
        /// can still be changed by callers.
        /// </summary>
        public static readonly ICollection<string> MediaColSupported = ClearOnFirstAddList<string>
            .Create("media-bottom-margin", "media-left-margin", "media-top-margin", "media-right-margin", "media-source",
                "media-size", "media-type");

        /// <summary> Names of supported output formats. </summary>
        public static List<string> SupportedMediaReady(PageSize[] specificPageSize = null)
        {
            // The cache is reused when the filter is the same array reference (including both
            // null), or when both are non-null with equal elements in the same order. Example:
            // [A4, A3] followed by a new [A4, A3] array hits the cache; [A3, A4] or null rebuilds
            // it.
            if (supportedMediaReady != null &&
                (specificPageSize == currentSupportedMediaReady || specificPageSize != null &&
                    currentSupportedMediaReady != null && specificPageSize.SequenceEqual(currentSupportedMediaReady)))
                return supportedMediaReady;

            // The caller's array itself is stored, not a copy. If the caller later changes its
            // contents, the next comparison sees the changed values.
            currentSupportedMediaReady = specificPageSize;
            // A new list replaces the old one, so a list handed out earlier keeps its contents and
            // is not updated.
            supportedMediaReady = new List<string>();

            // Output follows table order, not filter order. Duplicates in the filter add nothing
            // extra, sizes absent from the table are ignored, and an empty array yields an empty
            // list.
            foreach (var mediaType in mediaTypeDictionary)
            {
                // A null filter means every table entry is included.
                if (specificPageSize == null || specificPageSize.Contains(mediaType.Key))
                    supportedMediaReady.Add(mediaType.Value.MediaName);
            }

            return supportedMediaReady;
        }

        /// <summary>
        /// Filter used for the cached supportedMediaReady; read and written only by
        /// SupportedMediaReady.
        /// </summary>
        private static PageSize[] currentSupportedMediaReady;
        private static List<string> supportedMediaReady;

        /// <summary> media-col-ready attribute value. </summary>
        public static IList<Tuple<PageSize, IppCollection>> MediaColReady(PageSize[] specificPageSize = null)
        {
            // Same cache rule as SupportedMediaReady: a reference match, or an element-wise and
            // order-sensitive match of non-null arrays, returns the previous list.
            if (mediaColReady != null && (specificPageSize == currentMediaColReadyPageSize ||
                                          specificPageSize != null && currentMediaColReadyPageSize != null &&
                                          specificPageSize.SequenceEqual(currentMediaColReadyPageSize)))
                return mediaColReady;

            // As in SupportedMediaReady, the caller's array is kept by reference.
            currentMediaColReadyPageSize = specificPageSize;
            mediaColReady = new List<Tuple<PageSize, IppCollection>>();

            // Each result pairs its PageSize key with a full media collection named
            // "media-col-ready". Order, duplicates and unknown sizes follow the same rules as
            // SupportedMediaReady.
            foreach (var mediaType in mediaTypeDictionary)
            {
                if (specificPageSize == null || specificPageSize.Contains(mediaType.Key))
                    mediaColReady.Add(new Tuple<PageSize, IppCollection>(mediaType.Key,
                        CreateIppCollection(mediaType.Value, "media-col-ready")));
            }

            return mediaColReady;
        }

        /// <summary>
        /// Cache key and value for MediaColReady, kept apart from the SupportedMediaReady cache, so
        /// each method's filter is compared only against its own previous call.
        /// </summary>
        private static PageSize[] currentMediaColReadyPageSize;
        private static IList<Tuple<PageSize, IppCollection>> mediaColReady;

        /// <summary>
        /// Scans the table's integer sizes for independent X and Y extremes. Used by
        /// MediaSizeSupported to build its range entry.
        /// </summary>
        private static void SelectMinMaxMediaValues(out int mediaSizeXMin, out int mediaSizeXMax,
            out int mediaSizeYMin, out int mediaSizeYMax)
        {
            // With an empty table the minima would stay at int.MaxValue and the maxima at 0. The
            // static table is never empty here.
            mediaSizeXMin = mediaSizeYMin = int.MaxValue;
            mediaSizeXMax = mediaSizeYMax = 0;

            // Example: entries with X values 100, 300 and 200 give mediaSizeXMin 100 and
            // mediaSizeXMax 300.
            foreach (var mediaType in mediaTypeDictionary.Values)
            {
                mediaSizeXMin = Math.Min(mediaSizeXMin, mediaType.MediaSizeX);
                mediaSizeXMax = Math.Max(mediaSizeXMax, mediaType.MediaSizeX);

                mediaSizeYMin = Math.Min(mediaSizeYMin, mediaType.MediaSizeY);
                mediaSizeYMax = Math.Max(mediaSizeYMax, mediaType.MediaSizeY);
            }
        }

        /// <summary>
        /// collName names the outer collection ("media-col-database" or "media-col-ready"), while
        /// the nested size collection is always named "media-size".
        /// </summary>
        private static IppCollection CreateIppCollection(MediaTypeHolder mediaType, string collName)
        {
            // The size collection is added under IppCollections, and the scalar members go into
            // Attributes, so the two kinds are stored separately.
            var mediaSize = CreateMediaSizeIppCollection(mediaType, "media-size");
            var ippCollection = new IppCollection { Name = collName };
            ippCollection.IppCollections.Add(mediaSize);
            // Margins are sent as IPP integers, each converted to big-endian bytes through
            // EndianParser.
            ippCollection.Attributes.Add(new IppAttribute(IppTag.Integer, "media-bottom-margin",
                EndianParser.ConvertInt32ToBigEndian(mediaType.BotMargin)));
            ippCollection.Attributes.Add(new IppAttribute(IppTag.Integer, "media-left-margin",
                EndianParser.ConvertInt32ToBigEndian(mediaType.LeftMargin)));
            ippCollection.Attributes.Add(new IppAttribute(IppTag.Integer, "media-top-margin",
                EndianParser.ConvertInt32ToBigEndian(mediaType.TopMargin)));
            ippCollection.Attributes.Add(new IppAttribute(IppTag.Integer, "media-right-margin",
                EndianParser.ConvertInt32ToBigEndian(mediaType.RightMargin)));
            // Media type and source are keyword-tagged values converted to bytes through
            // Utility.ConvertToByte.
            ippCollection.Attributes.Add(new IppAttribute(IppTag.Keyword, "media-type",
                Utility.ConvertToByte(mediaType.MediaType)));
            ippCollection.Attributes.Add(new IppAttribute(IppTag.Keyword, "media-source",
                Utility.ConvertToByte(mediaType.MediaSource)));
            return ippCollection;
        }

        /// <summary>
        /// Shared by CreateIppCollection and MediaSizeSupported. Only the collection name differs
        /// between those uses.
        /// </summary>
        private static IppCollection CreateMediaSizeIppCollection(MediaTypeHolder mediaType, string collectionName)
        {
            var mediaSizeCollection = new IppCollection { Name = collectionName };
            // Both dimensions come from the holder's integer MediaSizeX and MediaSizeY and are
            // written as big-endian 32-bit values.
            mediaSizeCollection.Attributes.Add(new IppAttribute(IppTag.Integer, "x-dimension",
                EndianParser.ConvertInt32ToBigEndian(mediaType.MediaSizeX)));
            mediaSizeCollection.Attributes.Add(new IppAttribute(IppTag.Integer, "y-dimension",
                EndianParser.ConvertInt32ToBigEndian(mediaType.MediaSizeY)));
            return mediaSizeCollection;
        }

        /// <summary>
        /// Lazy caches for MediaColDatabase and MediaSizeSupported; they stay null until each
        /// getter first runs.
        /// </summary>
        private static IList<IppCollection> mediaColDatabase;
        private static IList<IppCollection> mediaSizeSupported;
    }
}
