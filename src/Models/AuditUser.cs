/*
 * Identity recorded with an audit entry, with every property required at creation.
 */
namespace Mddso.Common.Logging.Models;

public sealed record AuditUser
{
    public required string Id { get; init; }
    public required string UserName { get; init; }
    public required string FullName { get; init; }
}
