// Stand-in for the maker's native job parser (namespace Parser), which can't be had: finds a job's
// printing languages by their public signatures. The Universal Exit Language sequence splits the job;
// each part may open with PJL lines, and an "@PJL ENTER LANGUAGE" or the part's first bytes name the
// language of the rest (PCL, PCL XL, PostScript, PDF or XPS), whose pages PageScanner finds.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Parser
{
    /// <summary>Numbered as the parser's callers number printing languages.</summary>
    enum PrintingLanguage
    {
        Pjl = 0,
        Pcl = 1,
        PclXl = 2,
        PostScript = 5,
        Pdf = 6,
        Xps = 17,
    }

    struct ScannedPage
    {
        public PrintingLanguage Language;
        public double Width;
        public double Height;
    }

    class JobScan
    {
        public readonly long Length;
        public readonly long[] LanguageBytes = new long[JobScanner.LanguageCount];
        public readonly List<ScannedPage> Pages = new List<ScannedPage>();

        public JobScan(long length)
        {
            Length = length;
        }
    }

    static class JobScanner
    {
        public const int LanguageCount = (int)PrintingLanguage.Xps + 1;

        internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        static readonly byte[] uel = Latin1.GetBytes("\x1B%-12345X");
        static readonly Regex enterLanguage = new Regex(@"^@PJL\s+ENTER\s+LANGUAGE\s*=\s*(\w+)", RegexOptions.IgnoreCase);

        static readonly Dictionary<string, PrintingLanguage> languageNames = new Dictionary<string, PrintingLanguage>
        {
            { "PCL", PrintingLanguage.Pcl },
            { "PCLXL", PrintingLanguage.PclXl },
            { "POSTSCRIPT", PrintingLanguage.PostScript },
            { "PDF", PrintingLanguage.Pdf },
            { "XPS", PrintingLanguage.Xps },
        };

        public static JobScan Scan(byte[] data)
        {
            var scan = new JobScan(data.Length);
            var start = 0;
            while (start < data.Length)
            {
                var next = IndexOf(data, uel, start, data.Length);
                var end = next < 0 ? data.Length : next;
                ScanPart(data, start, end, scan);
                if (next < 0)
                    break;
                scan.LanguageBytes[(int)PrintingLanguage.Pjl] += uel.Length;
                start = next + uel.Length;
            }
            return scan;
        }

        static void ScanPart(byte[] data, int start, int end, JobScan scan)
        {
            string entered = null;
            var position = start;
            while (entered == null && StartsWith(data, position, end, "@PJL"))
            {
                var lineEnd = IndexOf(data, new[] { (byte)'\n' }, position, end);
                lineEnd = lineEnd < 0 ? end : lineEnd + 1;
                var match = enterLanguage.Match(Latin1.GetString(data, position, lineEnd - position));
                if (match.Success)
                    entered = match.Groups[1].Value.ToUpperInvariant();
                scan.LanguageBytes[(int)PrintingLanguage.Pjl] += lineEnd - position;
                position = lineEnd;
            }

            PrintingLanguage language;
            if (!(entered != null && languageNames.TryGetValue(entered, out language)) && !Detect(data, position, end, out language))
                return;

            scan.LanguageBytes[(int)language] += end - position;
            foreach (var (width, height) in PageScanner.Pages(language, data, position, end))
                scan.Pages.Add(new ScannedPage { Language = language, Width = width, Height = height });
        }

        /// <summary>Names the language by the signature its data opens with, after blanks and Ctrl-D.</summary>
        static bool Detect(byte[] data, int start, int end, out PrintingLanguage language)
        {
            while (start < end && (data[start] == 4 || data[start] == ' ' || (data[start] >= 9 && data[start] <= 13)))
                start++;

            if (StartsWith(data, start, end, "%!"))
                language = PrintingLanguage.PostScript;
            else if (StartsWith(data, start, end, "%PDF-"))
                language = PrintingLanguage.Pdf;
            else if (StartsWith(data, start, end, "PK\x03\x04"))
                language = PrintingLanguage.Xps;
            else if (StartsWith(data, start, end, ") HP-PCL XL") || StartsWith(data, start, end, "( HP-PCL XL"))
                language = PrintingLanguage.PclXl;
            else if (start < end && data[start] == 0x1B)
                language = PrintingLanguage.Pcl;
            else
            {
                language = default;
                return false;
            }
            return true;
        }

        static bool StartsWith(byte[] data, int start, int end, string prefix)
        {
            if (end - start < prefix.Length)
                return false;
            for (var i = 0; i < prefix.Length; i++)
                if (data[start + i] != prefix[i])
                    return false;
            return true;
        }

        internal static int IndexOf(byte[] data, byte[] value, int start, int end)
        {
            for (var i = start; i <= end - value.Length; i++)
            {
                var j = 0;
                while (j < value.Length && data[i + j] == value[j])
                    j++;
                if (j == value.Length)
                    return i;
            }
            return -1;
        }
    }
}
