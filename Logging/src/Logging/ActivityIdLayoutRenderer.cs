/*
 * Writes the current Trace.CorrelationManager activity id into NLog output wherever a layout uses
 * ${activityId}.
 */
using NLog.LayoutRenderers;
using System.Diagnostics;
using System.Text;

namespace Logging
{
    [LayoutRenderer("activityId")]
    public class ActivityIdLayoutRenderer : LayoutRenderer
    {
        protected override void Append(StringBuilder builder, NLog.LogEventInfo logEvent)
        {
            builder.Append(Trace.CorrelationManager.ActivityId);
        }
    }
}
