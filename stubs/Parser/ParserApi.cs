// Stand-in for the maker's native job parser and renderer (namespace Parser), which can't be had.
// It takes a job's bytes, finds the printing languages in them by their public signatures and the
// pages where each language marks them (JobScanner). It renders nothing: the "png" device writes a
// blank first page of the page's size. The fonts and the colour profile the real parser reads are
// not needed here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Parser
{
    public static class ParserApi
    {
        const int defaultDpi = 72;

        class Session
        {
            public string Device = "none";
            public readonly Dictionary<string, string> Params = new Dictionary<string, string>();
            public uint PageLimit;
            public readonly MemoryStream Data = new MemoryStream();
            public JobScan Scan;
        }

        /// <summary>The real parser's font folder.</summary>
        public static string FontPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fonts");

        public static IntPtr ParserInit(string fontPath, string settingsPath, ref ParserReturnCode returnCode)
        {
            returnCode = ParserReturnCode.OK;
            return GCHandle.ToIntPtr(GCHandle.Alloc(new Session()));
        }

        public static void ParserClose(IntPtr handle)
        {
            if (handle != IntPtr.Zero)
                GCHandle.FromIntPtr(handle).Free();
        }

        /// <summary>The stand-in keeps no data shared between parsers.</summary>
        public static void FreeStaticSharedData()
        {
        }

        public static string GetGhostScritpInfo()
        {
            return "no Ghostscript (Parser stand-in)";
        }

        public static bool SetOutputDevice(IntPtr handle, string device)
        {
            var session = Get(handle);
            if (session == null || (device != "none" && device != "png"))
                return false;
            session.Device = device;
            return true;
        }

        public static bool SetParam(IntPtr handle, ParserParamType type, string name, string value)
        {
            var session = Get(handle);
            if (session == null || string.IsNullOrEmpty(name) || (type == ParserParamType.PT_INT && !int.TryParse(value, out _)))
                return false;
            session.Params[name] = value;
            return true;
        }

        /// <summary>Pages past the limit are not processed; 0 is no limit.</summary>
        public static bool SetPageLimit(IntPtr handle, uint pageLimit)
        {
            var session = Get(handle);
            if (session == null)
                return false;
            session.PageLimit = pageLimit;
            return true;
        }

        public static ParserReturnCode ProcessData(IntPtr handle, byte[] buffer, int length)
        {
            var session = Get(handle);
            if (session == null)
                return ParserReturnCode.InvalidHandle;
            session.Data.Write(buffer, 0, length);
            return ParserReturnCode.OK;
        }

        public static bool IsParserErrorCode(ParserReturnCode returnCode)
        {
            return returnCode < 0;
        }

        /// <summary>Ends the data: the job is scanned and, on the png device, its first page written to "outfile".</summary>
        public static void FlushData(IntPtr handle)
        {
            var session = Get(handle);
            if (session == null)
                return;

            session.Scan = JobScanner.Scan(session.Data.ToArray());
            var pages = session.Scan.Pages;
            if (session.PageLimit > 0 && pages.Count > session.PageLimit)
                pages.RemoveRange((int)session.PageLimit, pages.Count - (int)session.PageLimit);

            if (session.Device == "png" && pages.Count > 0 && session.Params.TryGetValue("outfile", out var outfile))
            {
                session.Params.TryGetValue("dpi", out var dpiValue);
                WriteBlankPage(pages[0], int.TryParse(dpiValue, out var dpi) && dpi > 0 ? dpi : defaultDpi, outfile);
            }
        }

        /// <summary>How many languages the parser tells apart; an index is the callers' language number.</summary>
        public static int GetPrintingLanguagesCount(IntPtr handle)
        {
            return JobScanner.LanguageCount;
        }

        /// <summary>Whether the job uses the language, and its share of the job's bytes.</summary>
        public static void GetPrintingLanguageInfo(IntPtr handle, int index, ref bool used, ref double weight)
        {
            var scan = Get(handle)?.Scan;
            used = scan != null && scan.LanguageBytes[index] > 0;
            weight = used ? (double)scan.LanguageBytes[index] / scan.Length : 0;
        }

        public static IntPtr GetFirstPageProperties(IntPtr handle, PageProperties pageProperties)
        {
            return GetNextPageProperties(handle, IntPtr.Zero, pageProperties);
        }

        /// <summary>Fills in the page after the iterator's; the iterator is the number of the page it filled in, zero past the last.</summary>
        public static IntPtr GetNextPageProperties(IntPtr handle, IntPtr pageIterator, PageProperties pageProperties)
        {
            var pages = Get(handle)?.Scan?.Pages;
            var index = (int)pageIterator;
            if (pages == null || index >= pages.Count)
                return IntPtr.Zero;

            pageProperties.Number = index + 1;
            pageProperties.Width = pages[index].Width;
            pageProperties.Height = pages[index].Height;
            pageProperties.Language = pages[index].Language.ToString();
            return (IntPtr)(index + 1);
        }

        static Session Get(IntPtr handle)
        {
            return handle == IntPtr.Zero ? null : GCHandle.FromIntPtr(handle).Target as Session;
        }

        static void WriteBlankPage(ScannedPage page, int dpi, string path)
        {
            using (var bitmap = new Bitmap(Pixels(page.Width, dpi), Pixels(page.Height, dpi), PixelFormat.Format24bppRgb))
            {
                bitmap.SetResolution(dpi, dpi);
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.Clear(Color.White);
                bitmap.Save(path, ImageFormat.Png);
            }
        }

        static int Pixels(double points, int dpi)
        {
            return Math.Max(1, (int)Math.Round(points * dpi / 72));
        }
    }
}
