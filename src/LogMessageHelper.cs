/*
 * Builds a generic user-activity audit record from a free-text message, stamped with the current
 * UTC time and the caller's LogType.
 */
using System;
using opswat.mdss.core.infrastructure;
using opswat.mdcs.common;

namespace Mddso.Common.Logging;

internal static class LogMessageHelper
{
    public static LogMessageDto CreateLog(UserDto user, string message, AuditLogLevel logAuditLogLevel, LogType logType)
    {
        return new LogMessageDto
        {
            UserId = user.Id,
            UserName = user.UserName,
            LogAuditLogLevel = logAuditLogLevel,
            Category = CategoryType.UserActivityCategory,
            LogType = logType,
            TimeStamp = DateTime.UtcNow,
            LogTemplate = GetTemplateAndDetails(user, message)
        };
    }

    /// <summary>
    /// The message becomes the template prefix and the user is the single token. For example,
    /// "Settings saved" for Admin (admin) gives "Settings saved by {User}." with the token "Admin
    /// (admin)", while a null message leaves " by {User}.".
    /// </summary>
    private static LogTemplate GetTemplateAndDetails(UserDto user, string message)
    {
        return new LogTemplate
        {
            Template = message + " by {User}.",
            Tokens = new object[]
            {
                $"{user.FullName} ({user.UserName})"
            }
        };
    }
}
