// Stand-in for the maker's opswat.mdss.core.infrastructure package, which no registry serves:
// the entry factories that Mddso.Common.Logging calls, each for the LogType it is called for.
using System;
using opswat.mdcs.common;

namespace opswat.mdss.core.infrastructure;

public static class UserLog
{
    public static LogMessageDto CreateLog(UserLogAction action, UserDto user, AuditLogLevel level)
    {
        return action switch
        {
            UserLogAction.LogIn => AuditEntry.Create(user, level, LogType.LogIn, "{User} logged in."),
            UserLogAction.UserAdded => AuditEntry.Create(user, level, LogType.AddUser, "A user was added by {User}."),
            UserLogAction.UserUpdated => AuditEntry.Create(user, level, LogType.EditUser, "A user was updated by {User}."),
            UserLogAction.RoleChanged => AuditEntry.Create(user, level, LogType.AssignRole, "A user's role was changed by {User}."),
            UserLogAction.UserDeleted => AuditEntry.Create(user, level, LogType.DeleteUser, "A user was deleted by {User}."),
            _ => throw new ArgumentOutOfRangeException(nameof(action))
        };
    }
}

// AuditLogger calls this for LogOut and SessionTimeout alike, so both get the logout entry.
public static class LogoutLog
{
    public static LogMessageDto CreateLog(UserDto user, AuditLogLevel level) =>
        AuditEntry.Create(user, level, LogType.LogOut, "{User} logged out.");
}

public static class SmtpLog
{
    public static LogMessageDto CreateLog(SmtpLogAction action, UserDto user, AuditLogLevel level)
    {
        return action switch
        {
            SmtpLogAction.SettingsChanged => AuditEntry.Create(user, level, LogType.SmtpServerChanged,
                "SMTP server settings were changed by {User}."),
            _ => throw new ArgumentOutOfRangeException(nameof(action))
        };
    }
}

internal static class AuditEntry
{
    public static LogMessageDto Create(UserDto user, AuditLogLevel level, LogType logType, string template)
    {
        return new LogMessageDto
        {
            UserId = user.Id,
            UserName = user.UserName,
            LogAuditLogLevel = level,
            Category = CategoryType.UserActivityCategory,
            LogType = logType,
            TimeStamp = DateTime.UtcNow,
            LogTemplate = new LogTemplate { Template = template, Tokens = new object[] { $"{user.FullName} ({user.UserName})" } }
        };
    }
}
