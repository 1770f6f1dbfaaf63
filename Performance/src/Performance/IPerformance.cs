namespace Performance
{
    public interface IPerformance
    {
        /// <summary>
        ///     Returns the message with the process's performance figures added.
        /// </summary>
        string PerformanceInfo(string message);
    }
}
