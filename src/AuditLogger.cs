/*
 * Turns audit actions into LogMessageDto records, writes each one to the local ILogger, and then
 * publishes it on the event bus. The username overload builds a placeholder AuditUser and hands
 * off to the AuditUser overload, which picks a record builder by LogType. Errors from building,
 * local logging or publishing are caught and logged, so callers do not see them. A cancellation
 * already requested when either Log overload is entered is thrown before that protection starts,
 * so it reaches the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Mddso.Common.Logging.Models;
using opswat.mdss.core.infrastructure;

namespace Mddso.Common.Logging;

public class AuditLogger : IAuditLogger
{
    private readonly ILogger<AuditLogger> _logger;
    private readonly ILoggerEventBusService _eventBusService;
    private const string DefaultUserId = "System";
    private const string DefaultUserName = "System";
    private const string DefaultFullName = "System";


    public AuditLogger(ILogger<AuditLogger> logger, ILoggerEventBusService eventBusService)
    {
        _logger = logger;
        _eventBusService = eventBusService;
    }

    /// <summary>
    /// Checks cancellation before building the placeholder user, so a cancelled call never reaches
    /// the second overload.
    /// </summary>
    public async Task Log(LogLevel logLevel, LogType logType, string username = null, string message = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var auditUser = GetAuditUserByUserName(username);

        await Log(logLevel, logType, auditUser, message, cancellationToken);
    }

    public async Task Log(LogLevel logLevel, LogType logType, AuditUser auditUser, string message = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // ToAuditLogLevel throws for a level outside its map; that exception lands in the
            // catch below, and nothing is logged locally or published.
            var log = CreateLogBasedOnType(logType, auditUser, logLevel, message);
            // The local entry uses the caller's Microsoft level, not the mapped audit level stored
            // in the record.
            _logger.Log(logLevel, "{Message}", log.LogTemplate);
            await LogEventAsync(log, cancellationToken);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Something went wrong when trying to log to audit");
        }
    }

    private static AuditUser GetAuditUserByUserName(string username)
    {
        // Only UserName comes from the caller. For example, "alice" gives Id "System", FullName
        // "System" and UserName "alice", while null gives "System" for all three.
        return new AuditUser { Id = DefaultUserId, FullName = DefaultFullName, UserName = username ?? DefaultUserName };
    }

    private static LogMessageDto CreateLogBasedOnType(LogType logType, AuditUser auditUser, LogLevel logLevel,
        string message)
    {
        var user = ConvertToUser(auditUser);

        // Login and user-management types go to UserLog with an action from UserLogHelper. LogOut
        // and SessionTimeout build the same logout record, and SmtpServerChanged records a
        // settings change. The message argument is used only in the last arm.
        return logType switch
        {
            LogType.LogIn or LogType.AddUser or LogType.EditUser or LogType.AssignRole or LogType.DeleteUser =>
                UserLog.CreateLog(UserLogHelper.GetActionBasedOnLogType(logType), user,
                    LogLevelExtensions.ToAuditLogLevel(logLevel)),
            LogType.LogOut => LogoutLog.CreateLog(user, LogLevelExtensions.ToAuditLogLevel(logLevel)),
            LogType.SessionTimeout => LogoutLog.CreateLog(user, LogLevelExtensions.ToAuditLogLevel(logLevel)),
            LogType.SmtpServerChanged => SmtpLog.CreateLog(SmtpLogAction.SettingsChanged, user,
                LogLevelExtensions.ToAuditLogLevel(logLevel)),
            _ => LogMessageHelper.CreateLog(user, message, LogLevelExtensions.ToAuditLogLevel(logLevel), logType)
        };
    }

    private static UserDto ConvertToUser(AuditUser auditUser)
    {
        // AuditUser has no email or role, so every record gets an empty Email and the Guest role,
        // whoever the user is.
        return new UserDto
                   {
                       Id = auditUser.Id,
                       FullName = auditUser.FullName,
                       UserName = auditUser.UserName,
                       Email = "",
                       Role = UserRole.Guest
                   };
    }

    /// <summary>
    /// By the time this runs, the local log entry is already written. A publish failure, including
    /// a cancellation during publishing, is logged here and not rethrown.
    /// </summary>
    private async Task LogEventAsync(LogMessageDto log, CancellationToken cancellationToken = default)
    {
        try
        {
            await _eventBusService.PublishAddLog(log, cancellationToken);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to publish log to the event bus");
        }
    }
}
