/*
 * Registers the event bus publisher and the audit logger as singletons, so one instance of each
 * serves every consumer in the container.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Mddso.Common.Logging
{
    public static class AuditLoggerConfigurationBuilder
    {
        public static IServiceCollection AddAuditLogger(this IServiceCollection services)
        {
            services.AddSingleton<ILoggerEventBusService, LoggerEventBusService>();
            services.AddSingleton<IAuditLogger, AuditLogger>();
            return services;
        }
    }
}
