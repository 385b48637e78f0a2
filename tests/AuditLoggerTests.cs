using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using opswat.mdss.core.infrastructure;
using opswat.mdss.eventbus.common;
using Stubs;
using Xunit;

namespace Mddso.Common.Logging.Tests;

public class AuditLoggerTests
{
    private readonly InMemoryEventBus _bus = new();
    private readonly TenantProvider _tenantProvider = new() { TenantId = "tenant-a" };
    private ServiceProvider _services;

    private IAuditLogger CreateAuditLogger(IEventBusFactory eventBusFactory = null)
    {
        _services = new ServiceCollection()
                    .AddFakeLogging()
                    .AddAuditLogger()
                    .AddSingleton<IEventBusFactory>(eventBusFactory ?? _bus)
                    .AddSingleton<IEventBusTenantProvider>(_tenantProvider)
                    .BuildServiceProvider();
        return _services.GetRequiredService<IAuditLogger>();
    }

    private FakeLogRecord[] LocalRecords() => _services.GetFakeLogCollector().GetSnapshot().ToArray();

    private JsonElement[] Published() =>
        _bus.Take("add_log_queue").Select(message => JsonDocument.Parse(message).RootElement).ToArray();

    [Fact]
    public async Task Log_ByUserName_WritesLocalLineAndPublishesEntryWithCurrentTenant()
    {
        var auditLogger = CreateAuditLogger();

        await auditLogger.Log(LogLevel.Information, LogType.AddUser, "alice");
        _tenantProvider.TenantId = "tenant-b";
        await auditLogger.Log(LogLevel.Information, LogType.AddUser, "alice");

        var local = LocalRecords();
        Assert.All(local, record => Assert.Equal(LogLevel.Information, record.Level));
        Assert.All(local, record => Assert.Equal("A user was added by System (alice).", record.Message));
        var published = Published();
        Assert.Equal(new[] { "tenant-a", "tenant-b" }, published.Select(message => message.GetProperty("TenantId").GetString()));
        var entry = published[0].GetProperty("LogEntry");
        Assert.Equal("System", entry.GetProperty("UserId").GetString());
        Assert.Equal("alice", entry.GetProperty("UserName").GetString());
        Assert.Equal("AddUser", entry.GetProperty("LogType").GetString());
        Assert.Equal("Info", entry.GetProperty("LogAuditLogLevel").GetString());
    }

    private sealed class TenantProvider : IEventBusTenantProvider
    {
        public string TenantId { get; set; }
    }
}
