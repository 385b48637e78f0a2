/*
 * Tests ConfigureSerilog through hosts whose only sink writes JSON events to a console captured in
 * a StringWriter. The tests cover enrichment with Namespace, EventTimestamp, TraceId and SpanId,
 * escaping of control characters, and keeping values an event already has. They also cover OTLP
 * export to a local Collector with the protocol chosen from environment variables, dropping
 * HttpClient events only when exporting, and the bootstrap logger's text format until the host is
 * built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Context;
using Xunit;

namespace Mddso.Common.Logging.Tests;

/// <summary>
/// These tests set Console.Out, Log.Logger and the exporter's environment variables, so they run
/// alone.
/// </summary>
[CollectionDefinition(nameof(HostLoggingTests), DisableParallelization = true)]
[Collection(nameof(HostLoggingTests))]
public sealed class HostLoggingTests : IDisposable
{
    /// <summary>
    /// Both the OTEL_ and OPTEL_ names are cleared after each test, so an exporter set by one test
    /// does not reach the next.
    /// </summary>
    private static readonly string[] ExporterVariables =
    {
        "OTEL_EXPORTER_OTLP_ENDPOINT", "OTEL_EXPORTER_OTLP_PROTOCOL", "OPTEL_COLLECTOR_ENDPOINT", "OPTEL_COLLECTOR_PROTOCOL"
    };

    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _output = new();

    /// <summary>
    /// The console is redirected before any host is built, so the sink's lines land in _output.
    /// </summary>
    public HostLoggingTests() => Console.SetOut(_output);

    public void Dispose()
    {
        // Flushes the static logger, which the bootstrap test shows the built host takes over,
        // before the console is restored.
        Log.CloseAndFlush();
        Console.SetOut(_console);
        Array.ForEach(ExporterVariables, name => Environment.SetEnvironmentVariable(name, null));
    }

    /// <summary>
    /// No other configuration source is added, so each event becomes one JSON line whose Properties
    /// object the helpers below read.
    /// </summary>
    private static IHost BuildHost(string serviceName) =>
        new HostBuilder()
            .ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Serilog:Using:0"] = "Serilog.Sinks.Console",
                ["Serilog:WriteTo:0:Name"] = "Console",
                ["Serilog:WriteTo:0:Args:formatter"] = "Serilog.Formatting.Json.JsonFormatter, Serilog",
            }))
            .ConfigureSerilog(serviceName)
            .Build();

    private string[] Lines() => _output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

    private static JsonElement Properties(string line) => JsonDocument.Parse(line).RootElement.GetProperty("Properties");

    /// <summary>
    /// Gives null when the property is absent, so a test can assert that an enricher added nothing.
    /// </summary>
    private static string Property(JsonElement properties, string name) =>
        properties.TryGetProperty(name, out var value) ? value.GetString() : null;

    private static void SetExporter(string endpointVariable, string endpoint, string protocolVariable, string protocol)
    {
        Environment.SetEnvironmentVariable(endpointVariable, endpoint);
        Environment.SetEnvironmentVariable(protocolVariable, protocol);
    }

    [Fact]
    public void ConfigureSerilog_EnrichesEveryEventOfTheConfiguredSinks()
    {
        Activity activity;
        using (var host = BuildHost("svc"))
        {
            var logger = host.Services.GetRequiredService<ILogger<HostLoggingTests>>();
            using (activity = new Activity("request").Start())
            {
                logger.LogInformation("Inside {RequestPath}", "/a\r\nb");
            }

            // Logged after the activity is disposed, so no trace or span id should be added.
            logger.LogInformation("Outside");
        }

        var lines = Lines();
        Assert.Equal(2, lines.Length);
        var inside = Properties(lines[0]);
        Assert.Equal("svc", Property(inside, "Namespace"));
        // The timestamp is UTC at whole seconds, so its lag behind UtcNow falls between zero and
        // one minute.
        var timestamp = DateTime.ParseExact(Property(inside, "EventTimestamp"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        Assert.InRange(DateTime.UtcNow - timestamp, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        Assert.Equal(activity.TraceId.ToHexString(), Property(inside, "TraceId"));
        Assert.Equal(activity.SpanId.ToHexString(), Property(inside, "SpanId"));
        Assert.Equal(@"/a\u000D\u000Ab", Property(inside, "RequestPath"));
        var outside = Properties(lines[1]);
        Assert.Equal("svc", Property(outside, "Namespace"));
        Assert.NotNull(Property(outside, "EventTimestamp"));
        Assert.Null(Property(outside, "TraceId"));
        Assert.Null(Property(outside, "SpanId"));
    }

    [Fact]
    public void ConfigureSerilog_KeepsAnEventTimestampAndTraceIdAlreadyOnTheEvent()
    {
        using (var host = BuildHost("svc"))
        using (new Activity("request").Start())
        {
            // The template supplies EventTimestamp and TraceId itself, and enrichment must not
            // overwrite them even with an activity current.
            host.Services.GetRequiredService<ILogger<HostLoggingTests>>()
                .LogInformation("{EventTimestamp} {TraceId}", "kept-time", "kept-trace");
        }

        var properties = Properties(Assert.Single(Lines()));
        Assert.Equal("kept-time", Property(properties, "EventTimestamp"));
        Assert.Equal("kept-trace", Property(properties, "TraceId"));
    }

    [Fact]
    public async Task ConfigureSerilog_ExportsToTheCollectorWithTheServiceName()
    {
        using var collector = new Collector();
        SetExporter("OTEL_EXPORTER_OTLP_ENDPOINT", collector.Endpoint, "OTEL_EXPORTER_OTLP_PROTOCOL", "http/protobuf");

        using (var host = BuildHost("exported-service"))
        {
            host.Services.GetRequiredService<ILogger<HostLoggingTests>>().LogInformation("Sent to the collector");
        }

        // The wait is bounded so that a missing export fails the test instead of hanging.
        var request = await collector.Request.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.StartsWith("POST /v1/logs HTTP/1.1", request);
        // The resource's attribute: key "service.name", then its AnyValue holding the string.
        Assert.Matches(@"service\.name\x12.\x0A.exported-service", request);
        Assert.Contains("Sent to the collector", request);
    }

    /// <summary>
    /// The protocol names match without regard to case, and OPTEL_COLLECTOR_PROTOCOL works with
    /// OPTEL_COLLECTOR_ENDPOINT. With grpc in the OTEL variable and Http in the OPTEL one, gRPC is
    /// used. Both http/json and no protocol at all end in gRPC's HTTP/2 preface.
    /// </summary>
    [Theory]
    [InlineData("OTEL_EXPORTER_OTLP_ENDPOINT", "HTTP", null, "POST /v1/logs ")]
    [InlineData("OPTEL_COLLECTOR_ENDPOINT", null, "Http", "POST /v1/logs ")]
    [InlineData("OTEL_EXPORTER_OTLP_ENDPOINT", "grpc", "Http", "PRI * HTTP/2.0")]
    [InlineData("OTEL_EXPORTER_OTLP_ENDPOINT", "http/json", null, "PRI * HTTP/2.0")]
    [InlineData("OPTEL_COLLECTOR_ENDPOINT", null, null, "PRI * HTTP/2.0")]
    public async Task ConfigureSerilog_ChoosesTheProtocolFromTheVariables(string endpointVariable, string otelProtocol,
        string optelProtocol, string requestStart)
    {
        using var collector = new Collector();
        Environment.SetEnvironmentVariable(endpointVariable, collector.Endpoint);
        Environment.SetEnvironmentVariable("OTEL_EXPORTER_OTLP_PROTOCOL", otelProtocol);
        Environment.SetEnvironmentVariable("OPTEL_COLLECTOR_PROTOCOL", optelProtocol);

        using (var host = BuildHost("svc"))
        {
            host.Services.GetRequiredService<ILogger<HostLoggingTests>>().LogInformation("Exported");
        }

        Assert.StartsWith(requestStart, await collector.Request.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ConfigureSerilog_DropsHttpClientEventsOnlyWhenExporting(bool exporting)
    {
        using var collector = new Collector();
        // A blank endpoint counts as no exporter, so the HttpClient line is expected to stay.
        SetExporter("OTEL_EXPORTER_OTLP_ENDPOINT", exporting ? collector.Endpoint : " ", "OTEL_EXPORTER_OTLP_PROTOCOL", "http/protobuf");

        using (var host = BuildHost("svc"))
        {
            var loggerFactory = host.Services.GetRequiredService<ILoggerFactory>();
            loggerFactory.CreateLogger("System.Net.Http.HttpClient.Default.LogicalHandler").LogInformation("Client call");
            loggerFactory.CreateLogger("Service").LogInformation("Service call");
        }

        var lines = string.Join('\n', Lines());
        Assert.Contains("Service call", lines);
        Assert.Equal(!exporting, lines.Contains("Client call"));
    }

    [Fact]
    public void CreateDefaultBootstrapLogger_WritesItsFormatUntilTheHostIsBuilt()
    {
        // Before a host exists, lines look like "[date timeZ] [Level] Namespace: message", with
        // the Namespace here coming from LogContext.
        Log.Logger = new LoggerConfiguration().CreateDefaultBootstrapLogger();
        using (LogContext.PushProperty("Namespace", "boot"))
        {
            Log.Information("Before the {Stage}", "host");
        }

        using (BuildHost("svc"))
        {
            // After the host is built, the static Log writes through the host's configuration,
            // which gives JSON with Namespace svc.
            Log.Information("After the host");
        }

        var lines = Lines();
        Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\dZ\] \[Information\] boot: Before the host$", lines[0]);
        Assert.Equal("svc", Property(Properties(lines[1]), "Namespace"));
    }
}
