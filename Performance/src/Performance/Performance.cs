using System.Diagnostics;
using Configuration;

namespace Performance
{
    /// <summary>
    ///     Adds the process's memory, processor time and thread count to a message, when the configuration
    ///     asks for performance metrics.
    /// </summary>
    public class Performance : IPerformance
    {
        private const long megabyte = 1024 * 1024;

        private readonly ICommonConfiguration configuration;

        public Performance(ICommonConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public string PerformanceInfo(string message)
        {
            if (!configuration.LogPerformanceMetrics)
            {
                return message;
            }

            using (Process process = Process.GetCurrentProcess())
            {
                return $"{message} Performance: workingSet=[{process.WorkingSet64 / megabyte} MB], privateMemory=[{process.PrivateMemorySize64 / megabyte} MB], " +
                    $"processorTime=[{process.TotalProcessorTime}], threads=[{process.Threads.Count}].";
            }
        }
    }
}
