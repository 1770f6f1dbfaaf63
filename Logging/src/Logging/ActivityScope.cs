/*
 * Temporarily replaces the thread's correlation activity id for the length of a using block and
 * restores the previous one on disposal, logging each switch at Trace level. Scopes nest: each
 * remembers the id it replaced, so disposing them in reverse order unwinds correctly. Wrap
 * snapshots the current id together with a payload into an ActivityIdWrapper.
 */
using NLog;
using System;

namespace Logging
{
    public sealed class ActivityScope : IDisposable
    {
        private readonly Guid oldGuid;
        public Guid ActivityId { get; }

        public static Guid CurrentActivityId
        {
            get
            {
                return System.Diagnostics.Trace.CorrelationManager.ActivityId;
            }
        }

        // IMPORTANT: Logger should be instantiated at the first place in order to log
        // the switch back to the old GUID
        private readonly Logger logger = LogManager.GetCurrentClassLogger();
        public ActivityScope(Guid? activityId = null)
        {
            oldGuid = System.Diagnostics.Trace.CorrelationManager.ActivityId;
            // A null argument starts a fresh activity, while the copy constructor reuses another
            // scope's id.
            ActivityId = activityId ?? Guid.NewGuid();
            System.Diagnostics.Trace.CorrelationManager.ActivityId = ActivityId;
            LogWithProperCallSite($"Switching to current activityId from [{oldGuid}].");
        }

        public ActivityScope(ActivityScope activityScope) : this(activityScope.ActivityId)
        { }

        public void Dispose()
        {
            LogWithProperCallSite($"Switching current activityId back to [{oldGuid}].");
            System.Diagnostics.Trace.CorrelationManager.ActivityId = oldGuid;
        }

        private void LogWithProperCallSite(string message)
        {
            var loginfo = new NLog.LogEventInfo(LogLevel.Trace, logger.Name, message);
            // Passing typeof(ActivityScope) makes NLog report the caller, not this class, as the
            // callsite.
            logger.Log(typeof(ActivityScope), loginfo);
        }

        public static ActivityIdWrapper<TPayload> Wrap<TPayload>(TPayload payload)
        {
            return new ActivityIdWrapper<TPayload> { ActivityId = CurrentActivityId, Payload = payload };
        }
    }
}
