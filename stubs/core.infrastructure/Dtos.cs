// Stand-in for the maker's opswat.mdss.core.infrastructure package, which no registry serves:
// only the members that Mddso.Common.Logging calls.
using System;
using opswat.mdcs.common;

namespace opswat.mdss.core.infrastructure;

public class UserDto
{
    public string Id { get; set; }
    public string FullName { get; set; }
    public string UserName { get; set; }
    public string Email { get; set; }
    public UserRole Role { get; set; }
}

public class LogMessageDto
{
    public string UserId { get; set; }
    public string UserName { get; set; }
    public AuditLogLevel LogAuditLogLevel { get; set; }
    public CategoryType Category { get; set; }
    public LogType LogType { get; set; }
    public DateTime TimeStamp { get; set; }
    public LogTemplate LogTemplate { get; set; }
}
