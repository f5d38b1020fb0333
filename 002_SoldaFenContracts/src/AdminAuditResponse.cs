/*
 * Immutable record describing one admin audit entry, with optional before/after JSON snapshots and
 * an optional reason.
 */
namespace SoldaFen.Contracts;

public sealed record AdminAuditResponse(
    Guid Id,
    Guid OperatorUserId,
    string Action,
    string TargetType,
    string TargetId,
    string? BeforeJson,
    string? AfterJson,
    string? Reason,
    DateTimeOffset CreatedAtUtc);
