namespace JobListener
{
    public static class LprConstants
    {
        /// <summary>
        /// The data file size that Windows' LPR client sends when LPR byte counting is off: the size is not known, and the data file
        /// ends with the connection or with the empty file marker.
        /// </summary>
        public const long WindowsMagicJobSizeConstant = 125899906843000;
    }
}
