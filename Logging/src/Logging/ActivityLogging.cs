/*
 * Registers the activityId renderer with NLog's default factory so layouts containing
 * ${activityId} can resolve it.
 */
using NLog;
using NLog.Config;
using NLog.LayoutRenderers;

namespace Logging
{
    public static class ActivityLogging
    {
        public static void SetupActivityIdLayout()
        {
            NLog.Config.ConfigurationItemFactory.Default.LayoutRenderers.RegisterDefinition("activityId", typeof(ActivityIdLayoutRenderer));
        }
    }
}
