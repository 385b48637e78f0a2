/*
 * Abstraction for sending one finished audit record to the event bus.
 */
using System.Threading;
using System.Threading.Tasks;
using opswat.mdss.core.infrastructure;

namespace Mddso.Common.Logging
{
    public interface ILoggerEventBusService
    {
        Task PublishAddLog(LogMessageDto log, CancellationToken cancellationToken = default);
    }
}
