/*
 * Provides the process-wide Serilog setup. ConfigureSerilog reads sinks and levels from the host
 * configuration and adds service, trace and UTC timestamp enrichers. When an OTLP collector
 * endpoint is found in the environment, it also exports logs over OpenTelemetry.
 * CreateDefaultBootstrapLogger builds a console logger for use before the host exists. The
 * environment variables are read when the UseSerilog callback runs, not when ConfigureSerilog is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Extensions.Hosting;
using Serilog.Sinks.OpenTelemetry;
using Serilog.Sinks.SystemConsole.Themes;

namespace Mddso.Common.Logging
{
    public static class MddsoSerilogExtensions
    {
        /// <summary>
        /// Add Mddso's App logging standard into Host Builder
        /// </summary>
        public static IHostBuilder ConfigureSerilog(this IHostBuilder builder, string serviceName)
        {
            try
            {
                // UseSerilog stores this lambda and runs it while the host is being built, passing
                // the host's final configuration.
                builder.UseSerilog((builderContext, loggerConfiguration) =>
                                   {
                                       // Sinks and levels come from the host configuration first.
                                       // The chained enrichers then set Namespace to serviceName,
                                       // add TraceId, SpanId and EventTimestamp, and run
                                       // MddsoProtectAgainstLogInjectionEnricher on every event.
                                       var serilogConfiguration = loggerConfiguration
                                                                  .ReadFrom
                                                                  .Configuration(builderContext.Configuration)
                                                                  .Enrich
                                                                  .WithProperty("Namespace", serviceName)
                                                                  .Enrich
                                                                  .With<MddsoActivityEnricher>()
                                                                  .Enrich
                                                                  .With<MddsoUtcTimestampEnricher>()
                                                                  .Enrich
                                                                  .With<MddsoProtectAgainstLogInjectionEnricher>();

                                       // The OTEL_ variable wins. OPTEL_COLLECTOR_ENDPOINT is
                                       // consulted only when OTEL_EXPORTER_OTLP_ENDPOINT is
                                       // absent.
                                       var otelcolEndpoint = Environment.GetEnvironmentVariable("OTEL_EXPORTER_OTLP_ENDPOINT")
                                                             ?? Environment.GetEnvironmentVariable("OPTEL_COLLECTOR_ENDPOINT");
                                       // With no endpoint, or one that is blank or whitespace,
                                       // neither the OpenTelemetry sink nor the HttpClient filter
                                       // is added. The filter chained after the sink applies to
                                       // the whole logger, not just that sink, so it drops events
                                       // from every sink. For example, it drops any event whose
                                       // SourceContext contains
                                       // System.Net.Http.HttpClient.Default.LogicalHandler.
                                       if (!string.IsNullOrWhiteSpace(otelcolEndpoint))
                                       {
                                           // The lookup order mirrors the endpoint lookup, and
                                           // Grpc is the default when neither variable is set.
                                           var otelcolProtocol = Environment.GetEnvironmentVariable("OTEL_EXPORTER_OTLP_PROTOCOL")
                                                                 ?? Environment.GetEnvironmentVariable("OPTEL_COLLECTOR_PROTOCOL")
                                                                 ?? "Grpc";
                                           // Matching ignores case. "http/protobuf", "Http" or
                                           // "HTTP" select HttpProtobuf, while anything else, such
                                           // as "grpc" or "http/json", falls back to Grpc.
                                           var protocol = otelcolProtocol.Equals("http/protobuf", StringComparison.OrdinalIgnoreCase)
                                                          || otelcolProtocol.Equals("Http", StringComparison.OrdinalIgnoreCase)
                                                              ? OtlpProtocol.HttpProtobuf
                                                              : OtlpProtocol.Grpc;

                                           // Logs are combined with current Activity automatically in the OpenTelemetry's listener.
                                           // Don't need to scope again here.
                                           // https://github.com/serilog/serilog-extensions-logging#activity-integration
                                           serilogConfiguration = serilogConfiguration.WriteTo
                                                                                      .OpenTelemetry(options =>
                                                                                                     {
                                                                                                         options.Endpoint = otelcolEndpoint;
                                                                                                         options.Protocol = protocol;
                                                                                                         options.HttpMessageHandler = new SocketsHttpHandler()
                                                                                                                                      {
                                                                                                                                          // Disable the built-in attempted "traceparent" header propagation of HttpClient
                                                                                                                                          // Otherwise, the exporter can self-trace using Serilog logs and create unwanted infinity trace IDs
                                                                                                                                          ActivityHeadersPropagator = null,
                                                                                                                                      };
                                                                                                         // Every exported record carries serviceName as
                                                                                                         // service.name, the same value the Namespace
                                                                                                         // property holds.
                                                                                                         options.ResourceAttributes =
                                                                                                             new Dictionary<string, object>
                                                                                                             {
                                                                                                                 ["service.name"] = serviceName,
                                                                                                             };
                                                                                                     })
                                                                                    .Filter
                                                                                    .ByExcluding(logEvent => logEvent.Properties.ContainsKey("SourceContext")
                                                                                                             && logEvent.Properties["SourceContext"]
                                                                                                                        .ToString()
                                                                                                                        .Contains("System.Net.Http.HttpClient",
                                                                                                                                  StringComparison.OrdinalIgnoreCase));
                                       }
                                   });
            }
            catch (Exception e)
            {
                // This writes through the static Log.Logger, such as a bootstrap logger, because
                // the host logger is not available here.
                Log.Error(e, "Log configuration file is invalid");
            }

            // The builder is returned even after an error, so the caller's chain continues
            // unchanged.
            return builder;
        }
        
        /// <summary>
        /// Configure a default bootstrap logger with custom log format
        /// </summary>
        /// <param name="loggerConfiguration"></param>
        /// <returns></returns>
        public static ReloadableLogger CreateDefaultBootstrapLogger(this LoggerConfiguration loggerConfiguration)
        {
            // {Message:lj} prints string values without quotes and structured values as JSON.
            const string outputTemplate = "[{Timestamp:u}] [{Level}] {Namespace}: {Message:lj}{NewLine}{Exception}";
            // Microsoft sources stay at Information and above even if the global minimum is
            // lowered. FromLogContext adds properties pushed with LogContext.PushProperty. The
            // ReloadableLogger, once assigned to Log.Logger, can be reconfigured by the UseSerilog
            // callback above.
            return loggerConfiguration
                   .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Information)
                   .Enrich.FromLogContext()
                   .WriteTo.Console(outputTemplate: outputTemplate)
                   .CreateBootstrapLogger();
        }
    }
}
