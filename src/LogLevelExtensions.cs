/*
 * Maps Microsoft logging levels onto the coarser audit levels stored in audit records.
 */
using System;
using Microsoft.Extensions.Logging;
using opswat.mdss.core.infrastructure;

namespace Mddso.Common.Logging
{
    internal static class LogLevelExtensions
    {
        public static AuditLogLevel ToAuditLogLevel(this LogLevel logLevel)
        {
            // None, Trace and Debug all become Trace, and Critical becomes Error, so Critical and
            // Error look the same in audit data. A value outside the enum throws.
            return logLevel switch
            {
                LogLevel.None => AuditLogLevel.Trace,
                LogLevel.Trace => AuditLogLevel.Trace,
                LogLevel.Debug => AuditLogLevel.Trace,
                LogLevel.Information => AuditLogLevel.Info,
                LogLevel.Error => AuditLogLevel.Error,
                LogLevel.Warning => AuditLogLevel.Warning,
                LogLevel.Critical => AuditLogLevel.Error,
                _ => throw new ArgumentOutOfRangeException(nameof(logLevel), logLevel, "Unknown level")
            };
        }
    }
}
