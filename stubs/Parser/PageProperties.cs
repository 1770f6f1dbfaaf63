// Stand-in for the maker's native job parser (namespace Parser), which can't be had: one page the parser found.
using System.Globalization;

namespace Parser
{
    public class PageProperties
    {
        public int Number { get; internal set; }

        /// <summary>Width and height in points (1/72 inch).</summary>
        public double Width { get; internal set; }
        public double Height { get; internal set; }

        /// <summary>The printing language that marks the page.</summary>
        public string Language { get; internal set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Page {0}: {1:0.##} x {2:0.##} pt, {3}", Number, Width, Height, Language);
        }
    }
}
