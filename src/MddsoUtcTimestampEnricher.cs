/*
 * Adds an EventTimestamp text property that holds the event time in UTC, whatever the server's
 * time zone or culture.
 */
using System.Globalization;
using Serilog.Core;
using Serilog.Events;

namespace Mddso.Common.Logging
{
    internal sealed class MddsoUtcTimestampEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // The value has second precision and no zone suffix; for example, 14:05:09.750 at
            // offset +02:00 gives a time part of 12:05:09. An existing EventTimestamp is kept.
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("EventTimestamp", logEvent.Timestamp.ToUniversalTime()
                                                                                                  .ToString("yyyy-MM-dd HH:mm:ss",
                                                                                                            CultureInfo.InvariantCulture)));
        }
    }
}
