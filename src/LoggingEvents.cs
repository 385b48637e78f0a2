/*
 * Holds the event bus routing settings keyed by event name, with a single entry for AddLog.
 */
using System.Collections.Generic;
using opswat.mdss.eventbus.common;

namespace Mddso.Common.Logging
{
    internal static class LoggingEvents
    {
        public const string AddLog = "AddLog";

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for any key that is not in Options.
        /// </summary>
        public static EventBusOptions GetOptions(string key) => Options[key];

        /// <summary>
        /// Static initializers finish before GetOptions first runs, so the table is ready even
        /// though it is declared after the method.
        /// </summary>
        private static readonly Dictionary<string, EventBusOptions> Options = new()
        {
            {
                AddLog, new EventBusOptions(
                                "add_log_queue",
                                "add_log",
                                "direct",
                                "add_log",
                                new QueueOptions())
            },
        };
    }
}
