/*
 * Maps the user-management log types to the UserLogAction stored in user audit records.
 */
using System;
using opswat.mdss.core.infrastructure;

namespace Mddso.Common.Logging;

public static class UserLogHelper
{
    public static UserLogAction GetActionBasedOnLogType(LogType logType)
    {
        // Any other type, such as LogOut, throws. AuditLogger calls this only for the five types
        // mapped here.
        return logType switch
        {
            LogType.LogIn => UserLogAction.LogIn,
            LogType.AddUser => UserLogAction.UserAdded,
            LogType.AssignRole => UserLogAction.RoleChanged,
            LogType.DeleteUser => UserLogAction.UserDeleted,
            LogType.EditUser => UserLogAction.UserUpdated,
            _ => throw new ArgumentOutOfRangeException(nameof(logType))
        };
    }
}
