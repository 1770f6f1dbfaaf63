/*
 * Ensures an event log target named eventLog exists in the current NLog configuration and points
 * it at the given source, reusing any target already defined under that name.
 */
using NLog.Targets;
using NLog;
using NLog.Layouts;

namespace Logging
{
    public static class EventLogLogging
    {
        private const string targetName = "eventLog";
        private const string targetLayout = "${message}";
        private const string eventIdLayout = "${event-properties:EventID}";
        public static void SetupEventLogLogging(string eventLogSourceName)
        {
            var target = LogManager.Configuration.FindTargetByName<EventLogTarget>(targetName);
            if (target == null)
            {
                // New targets take each entry's event id from its EventID event property.
                target = new EventLogTarget
                {
                    Name = targetName,
                    Layout = targetLayout,
                    EventId = eventIdLayout
                };
                LogManager.Configuration.AddTarget(target);
            }
            target.Source = eventLogSourceName ?? "";
            // Makes already-created loggers pick up the added or changed target.
            LogManager.ReconfigExistingLoggers();
        }
    }
}
