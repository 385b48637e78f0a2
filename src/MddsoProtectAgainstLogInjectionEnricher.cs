using System;
using Serilog.Events;

namespace Mddso.Common.Logging;

/// <summary>
/// Escaping control characters to prevent log injection attacks by enrichers, such as RequestPath.
/// https://serilog.net/articles/cwe117-log-injection.html
/// </summary>
internal sealed partial class MddsoProtectAgainstLogInjectionEnricher : Serilog.Core.ILogEventEnricher
{
    /// <summary>
    /// Only properties named here are checked, and only when they hold a string scalar.
    /// </summary>
    private static readonly string[] PropertiesToSanitize = ["RequestPath"];

    public void Enrich(LogEvent logEvent, Serilog.Core.ILogEventPropertyFactory propertyFactory)
    {
        Array.ForEach(PropertiesToSanitize, propertyName =>
        {
            if (logEvent.Properties.TryGetValue(propertyName, out var propertyValue) &&
                propertyValue is ScalarValue { Value: string requestPath })
            {
                string sanitizedPath = ControlCharactersRegex().Replace(requestPath, m => $"\\u{(int)m.Value[0]:X4}");

                // Every escape makes the string longer, so any replacement makes these differ and
                // the event is updated only then.
                if (!string.Equals(sanitizedPath, requestPath, StringComparison.OrdinalIgnoreCase))
                {
                    logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty(propertyName, sanitizedPath));
                }
            }
        });
    }

    /// <summary>
    /// Matches C0 controls 0x00 to 0x1F and DEL 0x7F.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"([\x00-\x1F\x7F])")]
    private static partial System.Text.RegularExpressions.Regex ControlCharactersRegex();
}
