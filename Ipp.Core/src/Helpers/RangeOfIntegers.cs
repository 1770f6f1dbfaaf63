namespace Ipp.Core.Helpers {
    /// <summary>
    /// Nothing here ties Min to Max; Utility.ConvertToByte(RangeOfIntegers) throws when Min is
    /// greater than Max.
    /// </summary>
    public class RangeOfIntegers {
        public int Min { get; set; }

        public int Max { get; set; }
    }
}
