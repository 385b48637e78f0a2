/*
 * Runs one audit-log call end to end from the command line. It parses the log type and builds a
 * host with Serilog, the audit logger, the in-memory bus as the event bus factory and a tenant
 * provider read from configuration. It then logs once inside an activity and prints the JSON
 * messages left in add_log_queue, exiting with 1 when the type is missing or cannot be parsed.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Mddso.Common.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using opswat.mdss.core.infrastructure;
using opswat.mdss.eventbus.common;
using Serilog;
using Stubs;

// Usage: <LogType> [userName] [message]. LogType is a name, or a number for a type outside the enum.
Log.Logger = new LoggerConfiguration().CreateDefaultBootstrapLogger();
Log.Information("Starting the example");

// Enum.TryParse matches names without regard to case and also accepts numeric strings, so "42"
// parses to (LogType)42 even though no member has that value.
if (args.Length == 0 || !Enum.TryParse(args[0], true, out LogType logType))
{
    Log.Error("Usage: <LogType> [userName] [message]");
    Log.CloseAndFlush();
    return 1;
}

// One instance serves as the registered factory and as the store that Take reads afterwards, so it
// is kept in a variable.
var bus = new InMemoryEventBus();
using var host = Host.CreateDefaultBuilder()
                     .UseContentRoot(AppContext.BaseDirectory)
                     .ConfigureSerilog("example")
                     .ConfigureServices(services => services.AddAuditLogger()
                                                            .AddSingleton<IEventBusFactory>(bus)
                                                            .AddSingleton<IEventBusTenantProvider, ConfigurationTenantProvider>())
                     .Build();

var auditLogger = host.Services.GetRequiredService<IAuditLogger>();
using (new Activity("AuditRequest").Start())
{
    // ElementAtOrDefault gives null for a missing user name or message; the tests show a null user
    // name is logged as System.
    await auditLogger.Log(LogLevel.Information, logType, args.ElementAtOrDefault(1), args.ElementAtOrDefault(2));
}

// Take also empties the queue, and it already holds the message because the in-memory Publish
// enqueues before its task completes.
foreach (var message in bus.Take("add_log_queue"))
{
    Console.WriteLine(message);
}

Log.CloseAndFlush();
return 0;

/// <summary>
/// Takes the tenant from the host's configuration key TenantId, read at each publish.
/// </summary>
internal sealed class ConfigurationTenantProvider(IConfiguration configuration) : IEventBusTenantProvider
{
    public string TenantId => configuration["TenantId"];
}
