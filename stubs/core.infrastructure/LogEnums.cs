// Stand-in for the maker's opswat.mdss.core.infrastructure package, which no registry serves:
// only the members that Mddso.Common.Logging calls.
namespace opswat.mdss.core.infrastructure;

public enum LogType
{
    LogIn,
    LogOut,
    AddUser,
    EditUser,
    AssignRole,
    DeleteUser,
    SessionTimeout,
    SmtpServerChanged
}

public enum AuditLogLevel
{
    Trace,
    Info,
    Warning,
    Error
}

public enum UserLogAction
{
    LogIn,
    UserAdded,
    UserUpdated,
    RoleChanged,
    UserDeleted
}

public enum SmtpLogAction
{
    SettingsChanged
}

public enum UserRole
{
    Guest
}
