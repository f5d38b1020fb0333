/*
 * Records one administrative action as a fixed row: the operator, the action, the target's type
 * and id, optional before and after JSON snapshots and a reason, all stamped with the time the
 * caller passes in. Every setter is private and the class has no other methods, so a row never
 * changes once built.
 */
namespace SoldaFen.Domain.Entities;

public sealed class AdminAuditLog : EntityBase
{
    /// <summary>
    /// Kept private so outside code must supply every field through the full constructor.
    /// </summary>
    private AdminAuditLog() { }

    public AdminAuditLog(Guid operatorUserId, string action, string targetType,
        string targetId, string? beforeJson, string? afterJson, string? reason,
        DateTimeOffset now)
    {
        OperatorUserId = operatorUserId;
        Action = action;
        TargetType = targetType;
        TargetId = targetId;
        BeforeJson = beforeJson;
        AfterJson = afterJson;
        Reason = reason;
        CreatedAtUtc = now;
    }

    public Guid OperatorUserId { get; private set; }
    public string Action { get; private set; } = string.Empty;
    public string TargetType { get; private set; } = string.Empty;
    public string TargetId { get; private set; } = string.Empty;
    public string? BeforeJson { get; private set; }
    public string? AfterJson { get; private set; }
    public string? Reason { get; private set; }
    public DateTimeOffset CreatedAtUtc { get; private set; }
}
