/*
 * Declares a sink for leveled event messages, such as update progress or failures.
 */
using Contracts.ManagementServer;

namespace Spooler
{
   public interface IEventReporter
   {
      void ReportEvent(LogLevel logLevel, string message);
   }
}
