/*
 * Contract for recording audit actions, either under a plain username or under a full AuditUser
 * that also supplies an id and a full name.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Mddso.Common.Logging.Models;
using opswat.mdss.core.infrastructure;

namespace Mddso.Common.Logging;

public interface IAuditLogger
{
    Task Log(LogLevel logLevel, LogType logType, string username = null, string message = null,
        CancellationToken cancellationToken = default);

    Task Log(LogLevel logLevel, LogType logType, AuditUser auditUser, string message = null,
        CancellationToken cancellationToken = default);
}
