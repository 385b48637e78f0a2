/*
 * Publishes audit records as AddLogEvent messages, stamped with the current tenant and routed with
 * the AddLog options from LoggingEvents.
 */
using System.Threading;
using System.Threading.Tasks;
using opswat.mdss.core.infrastructure;
using opswat.mdss.eventbus.common;

namespace Mddso.Common.Logging
{
    internal sealed class LoggerEventBusService : EventBusServiceBase, ILoggerEventBusService
    {
        /// <summary>
        /// The provider is kept, not its value, so TenantId is read again on every publish.
        /// </summary>
        private readonly IEventBusTenantProvider _eventBusTenantProvider;
        public LoggerEventBusService(IEventBusFactory eventBusFactory, IEventBusTenantProvider tenantProvider) : base(eventBusFactory)
        {
            _eventBusTenantProvider = tenantProvider;
        }

        public async Task PublishAddLog(LogMessageDto log, CancellationToken cancellationToken = default)
        {
            // A cancelled token stops before any message is built. AuditLogger catches the
            // resulting exception.
            cancellationToken.ThrowIfCancellationRequested();

            // The key must exist in LoggingEvents' table or the lookup throws.
            var options = LoggingEvents.GetOptions(LoggingEvents.AddLog);
            await EventBus.Publish(
                new AddLogEvent
                {
                    TenantId = _eventBusTenantProvider.TenantId,
                    LogEntry = log
                },
                options,
                cancellationToken);
        }
    }
}
