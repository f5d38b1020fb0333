/*
 * Data shapes for an owner creating users in bulk: a request of rows, a per-row preview listing
 * errors, and the created users.
 */
namespace SoldaFen.Contracts;

/// <summary>
/// Each row omitting GrantTrial gets true, while omitted password and email stay null.
/// </summary>
public sealed record OwnerCreateUserRow(
    string Username,
    string? InitialPassword = null,
    string? Email = null,
    bool GrantTrial = true);

public sealed record OwnerCreateUsersRequest(
    Guid OperationId,
    OwnerCreateUserRow[] Rows,
    bool Confirmed = false);

public sealed record OwnerCreatePreviewRow(
    int Row,
    string Username,
    string[] Errors);

public sealed record OwnerCreatePreviewResponse(
    OwnerCreatePreviewRow[] Rows,
    bool CanCreate);

public sealed record OwnerCreatedUser(
    Guid Id,
    string Username,
    string? InitialPassword);
