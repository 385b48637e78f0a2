/*
 * Serilog enricher that copies the ambient Activity's ids onto each event, so log lines can be
 * matched to distributed traces.
 */
using Serilog.Core;
using Serilog.Events;

namespace Mddso.Common.Logging
{
    /// <summary>
    /// Add tracing info of the current Activity into the log
    /// </summary>
    internal sealed class MddsoActivityEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            var currentActivity = System.Diagnostics.Activity.Current;
            // Outside any Activity, no properties are added, not even empty ids.
            if (currentActivity == null)
            {
                return;
            }

            // AddPropertyIfAbsent keeps a TraceId or SpanId that the event already carries.
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("TraceId", currentActivity.TraceId.ToString()));
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("SpanId", currentActivity.SpanId.ToString()));
        }
    }
}
