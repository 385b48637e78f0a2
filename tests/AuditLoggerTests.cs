/*
 * Tests the audit logger that AddAuditLogger registers, wired to fake logging, the in-memory bus
 * and a tenant provider whose TenantId can be changed between calls. Each test builds a container,
 * calls Log, then checks the fake local records and the JSON messages taken from add_log_queue.
 * Together they cover singleton registration, the user-name and AuditUser overloads, the entry and
 * text for each log type, how the LogLevel maps to the audit level, and three failure paths: a
 * publish error, an unmapped level and a cancelled token.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Mddso.Common.Logging.Models;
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
    /// <summary>
    /// Set by CreateAuditLogger, so LocalRecords works only after that call.
    /// </summary>
    private ServiceProvider _services;

    /// <summary>
    /// A factory passed in replaces the shared bus, and Published then finds nothing because _bus
    /// never receives a message.
    /// </summary>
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

    /// <summary>
    /// Take removes what it returns, so a second call in the same test comes back empty; each root
    /// holds TenantId and the entry under LogEntry.
    /// </summary>
    private JsonElement[] Published() =>
        _bus.Take("add_log_queue").Select(message => JsonDocument.Parse(message).RootElement).ToArray();

    [Fact]
    public void AddAuditLogger_ResolvesSingletonAuditLoggerOverBusService()
    {
        var auditLogger = CreateAuditLogger();

        Assert.IsType<AuditLogger>(auditLogger);
        // Getting the same instance twice proves the logger is registered as a singleton.
        Assert.Same(auditLogger, _services.GetRequiredService<IAuditLogger>());
        var eventBusService = _services.GetRequiredService<ILoggerEventBusService>();
        Assert.Equal("LoggerEventBusService", eventBusService.GetType().Name);
        Assert.Same(eventBusService, _services.GetRequiredService<ILoggerEventBusService>());
    }

    [Fact]
    public async Task Log_ByUserName_WritesLocalLineAndPublishesEntryWithCurrentTenant()
    {
        var auditLogger = CreateAuditLogger();

        await auditLogger.Log(LogLevel.Information, LogType.AddUser, "alice");
        // The tenant changes between the two calls, so the messages carry tenant-a and then
        // tenant-b, which shows the tenant is read at each publish rather than once at
        // construction.
        _tenantProvider.TenantId = "tenant-b";
        await auditLogger.Log(LogLevel.Information, LogType.AddUser, "alice");

        var local = LocalRecords();
        Assert.All(local, record => Assert.Equal(LogLevel.Information, record.Level));
        // With only a user name, the full name and UserId fall back to System, so "alice" renders
        // as "System (alice)".
        Assert.All(local, record => Assert.Equal("A user was added by System (alice).", record.Message));
        var published = Published();
        Assert.Equal(new[] { "tenant-a", "tenant-b" }, published.Select(message => message.GetProperty("TenantId").GetString()));
        var entry = published[0].GetProperty("LogEntry");
        Assert.Equal("System", entry.GetProperty("UserId").GetString());
        Assert.Equal("alice", entry.GetProperty("UserName").GetString());
        Assert.Equal("AddUser", entry.GetProperty("LogType").GetString());
        // Enums reach the JSON as names because the stub bus serializes with
        // JsonStringEnumConverter, and Information becomes the audit level Info.
        Assert.Equal("Info", entry.GetProperty("LogAuditLogLevel").GetString());
    }

    [Fact]
    public async Task Log_ForAuditUser_CarriesTheUsersIdNameAndFullName()
    {
        var auditLogger = CreateAuditLogger();

        await auditLogger.Log(LogLevel.Warning, LogType.EditUser,
            new AuditUser { Id = "u-7", UserName = "jdoe", FullName = "Jane Doe" });

        Assert.Equal("A user was updated by Jane Doe (jdoe).", Assert.Single(LocalRecords()).Message);
        var entry = Assert.Single(Published()).GetProperty("LogEntry");
        Assert.Equal("u-7", entry.GetProperty("UserId").GetString());
        Assert.Equal("jdoe", entry.GetProperty("UserName").GetString());
    }

    /// <summary>
    /// SessionTimeout gets the LogOut entry. A null user name gives System for both the name and
    /// the full name. For (LogType)42, outside the enum, the message itself becomes the text:
    /// "Report exported" plus " by System (bob).".
    /// </summary>
    [Theory]
    [InlineData(LogType.LogIn, "bob", null, "System (bob) logged in.", LogType.LogIn)]
    [InlineData(LogType.LogOut, "bob", null, "System (bob) logged out.", LogType.LogOut)]
    [InlineData(LogType.SessionTimeout, "bob", null, "System (bob) logged out.", LogType.LogOut)]
    [InlineData(LogType.SmtpServerChanged, null, null, "SMTP server settings were changed by System (System).",
        LogType.SmtpServerChanged)]
    [InlineData((LogType)42, "bob", "Report exported", "Report exported by System (bob).", (LogType)42)]
    public async Task Log_EachTypeGetsItsOwnEntry(LogType logType, string userName, string message, string text,
        LogType entryType)
    {
        var auditLogger = CreateAuditLogger();

        await auditLogger.Log(LogLevel.Information, logType, userName, message);

        Assert.Equal(text, Assert.Single(LocalRecords()).Message);
        var entry = Assert.Single(Published()).GetProperty("LogEntry");
        // The converter writes the undefined value 42 as a number, so the JSON element is compared
        // through ToString ("42") rather than GetString, which would throw.
        Assert.Equal(entryType.ToString(), entry.GetProperty("LogType").ToString());
        Assert.Equal(userName ?? "System", entry.GetProperty("UserName").GetString());
    }

    /// <summary>
    /// None, Trace and Debug all map to Trace, and Critical maps to Error.
    /// </summary>
    [Theory]
    [InlineData(LogLevel.None, "Trace")]
    [InlineData(LogLevel.Trace, "Trace")]
    [InlineData(LogLevel.Debug, "Trace")]
    [InlineData(LogLevel.Information, "Info")]
    [InlineData(LogLevel.Warning, "Warning")]
    [InlineData(LogLevel.Error, "Error")]
    [InlineData(LogLevel.Critical, "Error")]
    public async Task Log_CollapsesTheLevelToTheAuditLevel(LogLevel logLevel, string auditLevel)
    {
        var auditLogger = CreateAuditLogger();

        await auditLogger.Log(logLevel, LogType.LogIn, "bob");

        var entry = Assert.Single(Published()).GetProperty("LogEntry");
        Assert.Equal(auditLevel, entry.GetProperty("LogAuditLogLevel").GetString());
    }

    [Fact]
    public async Task Log_WhenPublishingFails_LogsTheErrorAndKeepsTheLocalLine()
    {
        // The failing bus throws from Publish, yet the awaited Log returns normally: the local
        // line is written first and the exception is logged as a second, error-level record.
        var auditLogger = CreateAuditLogger(new FailingEventBus());

        await auditLogger.Log(LogLevel.Information, LogType.LogIn, "bob");

        var local = LocalRecords();
        Assert.Equal(2, local.Length);
        Assert.Equal("System (bob) logged in.", local[0].Message);
        Assert.Equal(LogLevel.Error, local[1].Level);
        Assert.Equal("Failed to publish log to the event bus", local[1].Message);
        Assert.IsType<InvalidOperationException>(local[1].Exception);
    }

    [Fact]
    public async Task Log_WithAnUnmappedLevel_LogsTheErrorAndWritesNothing()
    {
        var auditLogger = CreateAuditLogger();

        // A level with no audit mapping is logged as an ArgumentOutOfRangeException and nothing
        // else is written, not even the local line.
        await auditLogger.Log((LogLevel)42, LogType.AddUser, "bob");

        var record = Assert.Single(LocalRecords());
        Assert.Equal(LogLevel.Error, record.Level);
        Assert.IsType<ArgumentOutOfRangeException>(record.Exception);
        Assert.Empty(Published());
    }

    [Fact]
    public async Task Log_WithACancelledToken_ThrowsAndPublishesNothing()
    {
        var auditLogger = CreateAuditLogger();

        // Unlike a publish failure, cancellation reaches the caller, and nothing is logged locally
        // or published.
        await Assert.ThrowsAsync<OperationCanceledException>(() =>
            auditLogger.Log(LogLevel.Information, LogType.AddUser, "bob", null, new CancellationToken(true)));

        Assert.Empty(LocalRecords());
        Assert.Empty(Published());
    }

    [Theory]
    [InlineData(LogType.LogIn, UserLogAction.LogIn)]
    [InlineData(LogType.AddUser, UserLogAction.UserAdded)]
    [InlineData(LogType.EditUser, UserLogAction.UserUpdated)]
    [InlineData(LogType.AssignRole, UserLogAction.RoleChanged)]
    [InlineData(LogType.DeleteUser, UserLogAction.UserDeleted)]
    public void GetActionBasedOnLogType_MapsEachUserType(LogType logType, UserLogAction action)
    {
        Assert.Equal(action, UserLogHelper.GetActionBasedOnLogType(logType));
    }

    [Fact]
    public void GetActionBasedOnLogType_ThrowsForAnyOtherType()
    {
        // LogOut has no user action, so the mapping throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => UserLogHelper.GetActionBasedOnLogType(LogType.LogOut));
    }

    private sealed class TenantProvider : IEventBusTenantProvider
    {
        public string TenantId { get; set; }
    }

    /// <summary>
    /// Acts as its own factory and throws on every publish.
    /// </summary>
    private sealed class FailingEventBus : IEventBus, IEventBusFactory
    {
        public IEventBus CreateEventBus() => this;

        public Task Publish<TMessage>(TMessage message, EventBusOptions options, CancellationToken cancellationToken = default)
            where TMessage : EventBusInternalMessage =>
            throw new InvalidOperationException("The broker is down");
    }
}
