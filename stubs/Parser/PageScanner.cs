// Stand-in for the maker's native job parser (namespace Parser), which can't be had: finds the pages of
// one language's data and their sizes in points, where the language marks them: PCL's form feeds and
// ejecting resets, PCL XL's BeginPage operators, PostScript's %%Page comments (else its showpage
// operators), PDF's page objects and XPS's fixed pages. A page takes the last size its data set, else A4.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace Parser
{
    static class PageScanner
    {
        static readonly (double, double) defaultSize = (595, 842);

        static readonly Dictionary<string, (double, double)> mediaSizes = new Dictionary<string, (double, double)>
        {
            { "LETTER", (612, 792) }, { "LEGAL", (612, 1008) }, { "A4", (595, 842) }, { "EXECUTIVE", (522, 756) },
            { "LEDGER", (792, 1224) }, { "A3", (842, 1191) }, { "A5", (420, 595) }, { "COM10", (297, 684) },
            { "MONARCH", (279, 540) }, { "C5", (459, 649) }, { "DL", (312, 624) },
        };

        // PCL's page size codes and PCL XL's MediaSize enumeration.
        static readonly Dictionary<int, string> pclSizes = new Dictionary<int, string>
        {
            { 1, "EXECUTIVE" }, { 2, "LETTER" }, { 3, "LEGAL" }, { 6, "LEDGER" }, { 25, "A5" }, { 26, "A4" },
            { 27, "A3" }, { 80, "MONARCH" }, { 81, "COM10" }, { 90, "DL" }, { 91, "C5" },
        };
        static readonly string[] pclXlSizes = { "LETTER", "LEGAL", "A4", "EXECUTIVE", "LEDGER", "A3", "COM10", "MONARCH", "C5", "DL" };

        public static List<(double, double)> Pages(PrintingLanguage language, byte[] data, int start, int end)
        {
            switch (language)
            {
                case PrintingLanguage.Pcl:
                    return PclPages(data, start, end);
                case PrintingLanguage.PclXl:
                    return PclXlPages(data, start, end);
                case PrintingLanguage.PostScript:
                    return PostScriptPages(JobScanner.Latin1.GetString(data, start, end - start));
                case PrintingLanguage.Pdf:
                    return PdfPages(data, start, end);
                default:
                    return XpsPages(data, start, end);
            }
        }

        static List<(double, double)> PclPages(byte[] data, int start, int end)
        {
            var pages = new List<(double, double)>();
            var size = defaultSize;
            var marked = false;
            var p = start;
            while (p < end)
            {
                var b = data[p++];
                if (b == 0x0C)
                {
                    pages.Add(size);
                    marked = false;
                }
                else if (b == 0x1B && p < end)
                {
                    var kind = (char)data[p++];
                    if (kind == 'E' && marked)
                    {
                        pages.Add(size);
                        marked = false;
                    }
                    if (kind < '!' || kind > '/')
                        continue;

                    // A parameterised sequence: a group letter, then values each ended by a parameter letter;
                    // an upper-case one ends the sequence.
                    var group = p < end && data[p] >= 0x60 && data[p] <= 0x7E ? (char)data[p++] : ' ';
                    while (p < end)
                    {
                        var valueStart = p;
                        while (p < end && (char.IsDigit((char)data[p]) || data[p] == '+' || data[p] == '-' || data[p] == '.'))
                            p++;
                        if (p >= end)
                            break;
                        int.TryParse(JobScanner.Latin1.GetString(data, valueStart, p - valueStart).Split('.')[0], out var value);
                        var parameter = (char)data[p++];
                        var command = $"{kind}{group}{char.ToUpperInvariant(parameter)}";

                        if (command == "&lA" && pclSizes.TryGetValue(value, out var name))
                        {
                            if (marked)
                                pages.Add(size);
                            marked = false;
                            size = mediaSizes[name];
                        }
                        else if (command == "*cP")
                            marked = true;
                        else if (command.EndsWith("W") || command == "&pX")
                        {
                            // The value is the count of data bytes that follow: raster rows, transparent
                            // text, or downloads that print nothing.
                            p += Math.Min(Math.Max(0, value), end - p);
                            marked |= command == "*bW" || command == "&pX";
                        }

                        if (parameter < 0x60 || parameter > 0x7E)
                            break;
                    }
                }
                else if (b >= 0x20)
                    marked = true;
            }
            if (marked)
                pages.Add(size);
            return pages;
        }

        static List<(double, double)> PclXlPages(byte[] data, int start, int end)
        {
            const byte beginPage = 0x43, mediaSizeAttribute = 37;
            var pages = new List<(double, double)>();
            var p = start;
            while (p < end && data[p] != '(' && data[p] != ')')
                p++;
            var littleEndian = p < end && data[p] == ')';
            var headerEnd = JobScanner.IndexOf(data, new[] { (byte)'\n' }, p, end);
            if (headerEnd < 0)
                return pages;
            p = headerEnd + 1;

            int Number(int at, int length)
            {
                var number = 0;
                for (var i = 0; i < length; i++)
                    number |= data[at + i] << (8 * (littleEndian ? i : length - 1 - i));
                return number;
            }
            int ElementSize(byte tag) => new[] { 1, 2, 4, 2, 4, 4 }[tag & 7];

            string lastValue = null, mediaSize = null;
            while (p < end)
            {
                var tag = data[p++];
                if (tag >= 0xC0 && tag <= 0xC5)
                {
                    lastValue = tag == 0xC0 && p < end && data[p] < pclXlSizes.Length ? pclXlSizes[data[p]] : null;
                    p += ElementSize(tag);
                }
                else if (tag >= 0xC8 && tag <= 0xCD && p + 3 <= end)
                {
                    var countSize = data[p] == 0xC0 ? 1 : 2;
                    var length = Number(p + 1, countSize) * ElementSize(tag);
                    p += 1 + countSize;
                    lastValue = tag == 0xC8 && p + length <= end ? JobScanner.Latin1.GetString(data, p, length).ToUpperInvariant() : null;
                    p += length;
                }
                else if (tag >= 0xD0 && tag <= 0xD5)
                    p += 2 * ElementSize(tag);
                else if (tag >= 0xE0 && tag <= 0xE5)
                    p += 4 * ElementSize(tag);
                else if (tag == 0xF8 && p < end)
                {
                    if (data[p++] == mediaSizeAttribute)
                        mediaSize = lastValue;
                }
                else if (tag == 0xF9)
                    p += 2;
                else if (tag == 0xFA && p + 4 <= end)
                {
                    var length = Number(p, 4);
                    if (length < 0 || length > end - p)
                        break;
                    p += 4 + length;
                }
                else if (tag == 0xFB && p < end)
                    p += 1 + data[p];
                else if (tag >= 0x41 && tag <= 0xBF)
                {
                    // An operator takes the attributes before it.
                    if (tag == beginPage)
                        pages.Add(mediaSize != null && mediaSizes.TryGetValue(mediaSize, out var size) ? size : defaultSize);
                    mediaSize = null;
                }
                else if (tag != 0 && tag != ' ' && (tag < 9 || tag > 13))
                    break;
            }
            return pages;
        }

        const string numberPattern = @"(-?(?:\d+\.?\d*|\.\d+))";
        static readonly Regex dscPage = new Regex(@"^%%Page:", RegexOptions.Multiline);
        static readonly Regex showPage = new Regex(@"(?<![/\w])showpage(?!\w)");
        static readonly Regex pageSize = new Regex(@"/PageSize\s*\[\s*" + numberPattern + @"\s+" + numberPattern + @"\s*\]");
        static readonly Regex documentMedia = new Regex(@"^%%DocumentMedia:\s*\S+\s+" + numberPattern + @"\s+" + numberPattern, RegexOptions.Multiline);

        static List<(double, double)> PostScriptPages(string text)
        {
            // A page ends where the next %%Page comment starts, else at its showpage.
            var pageStarts = dscPage.Matches(text).Cast<Match>().Select(m => m.Index).ToList();
            var pageEnds = pageStarts.Count > 0
                ? pageStarts.Skip(1).Concat(new[] { text.Length })
                : showPage.Matches(text).Cast<Match>().Select(m => m.Index);

            var media = documentMedia.Match(text);
            var documentSize = media.Success ? (Number(media.Groups[1]), Number(media.Groups[2])) : defaultSize;
            var sizes = pageSize.Matches(text).Cast<Match>().ToList();
            return pageEnds.Select(pageEnd => sizes.LastOrDefault(m => m.Index < pageEnd) is Match size
                ? (Number(size.Groups[1]), Number(size.Groups[2]))
                : documentSize).ToList();
        }

        static readonly Regex pdfPage = new Regex(@"/Type\s*/Page(?![A-Za-z])");
        static readonly Regex pdfPages = new Regex(@"/Type\s*/Pages(?![A-Za-z])");
        static readonly Regex mediaBox = new Regex(@"/MediaBox\s*\[\s*" + numberPattern + @"\s+" + numberPattern + @"\s+" + numberPattern + @"\s+" + numberPattern + @"\s*\]");
        static readonly Regex streamStart = new Regex(@"\sobj\s*<<((?:(?!endobj).)*?)>>\s*stream\r?\n", RegexOptions.Singleline);

        static List<(double, double)> PdfPages(byte[] data, int start, int end)
        {
            // Page objects stand in the file or in compressed object streams.
            var text = JobScanner.Latin1.GetString(data, start, end - start);
            var texts = new List<string> { text };
            foreach (Match stream in streamStart.Matches(text))
            {
                var dictionary = stream.Groups[1].Value;
                var streamEnd = text.IndexOf("endstream", stream.Index + stream.Length, StringComparison.Ordinal);
                if (!dictionary.Contains("/ObjStm") || !dictionary.Contains("/FlateDecode") || streamEnd < 0)
                    continue;
                try
                {
                    // Past the two bytes of the zlib header.
                    var offset = start + stream.Index + stream.Length + 2;
                    using (var inflater = new DeflateStream(new MemoryStream(data, offset, start + streamEnd - offset), CompressionMode.Decompress))
                    using (var reader = new StreamReader(inflater, JobScanner.Latin1))
                        texts.Add(reader.ReadToEnd());
                }
                catch (InvalidDataException)
                {
                }
            }

            // A page without its own MediaBox takes its page tree's.
            var inherited = texts.SelectMany(t => pdfPages.Matches(t).Cast<Match>().Select(m => MediaBox(t, m.Index)))
                .FirstOrDefault(size => size != null) ?? defaultSize;
            return texts.SelectMany(t => pdfPage.Matches(t).Cast<Match>().Select(m => MediaBox(t, m.Index) ?? inherited)).ToList();
        }

        /// <summary>The MediaBox of the dictionary that holds the index.</summary>
        static (double, double)? MediaBox(string text, int index)
        {
            int start = index, depth = 0;
            for (; start > 1; start--)
            {
                var pair = text[start - 1] == text[start - 2] ? text[start - 1] : ' ';
                if (pair == '>')
                    depth++;
                else if (pair == '<' && depth-- == 0)
                    break;
                if (pair == '<' || pair == '>')
                    start--;
            }
            int end = index;
            for (depth = 0; end < text.Length - 1; end++)
            {
                var pair = text[end] == text[end + 1] ? text[end] : ' ';
                if (pair == '<')
                    depth++;
                else if (pair == '>' && depth-- == 0)
                    break;
                if (pair == '<' || pair == '>')
                    end++;
            }

            var box = mediaBox.Match(text, start, end - start);
            if (!box.Success)
                return null;
            return (Number(box.Groups[3]) - Number(box.Groups[1]), Number(box.Groups[4]) - Number(box.Groups[2]));
        }

        static List<(double, double)> XpsPages(byte[] data, int start, int end)
        {
            // A fixed page's Width and Height are in 1/96 inch.
            var pages = new List<(double, double)>();
            try
            {
                using (var package = new ZipArchive(new MemoryStream(data, start, end - start), ZipArchiveMode.Read))
                    foreach (var entry in package.Entries.Where(e => e.FullName.EndsWith(".fpage", StringComparison.OrdinalIgnoreCase)))
                        using (var reader = XmlReader.Create(entry.Open()))
                        {
                            reader.MoveToContent();
                            pages.Add((Number(reader.GetAttribute("Width")) * 72 / 96, Number(reader.GetAttribute("Height")) * 72 / 96));
                        }
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is XmlException || ex is ArgumentNullException || ex is FormatException)
            {
            }
            return pages;
        }

        static double Number(Group group)
        {
            return Number(group.Value);
        }

        static double Number(string value)
        {
            return double.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
