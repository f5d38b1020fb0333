/*
 * Category request and response records; a response holds its child categories as further
 * responses, forming a tree.
 */
namespace SoldaFen.Contracts;

public sealed record CategoryRequest(
    string Name,
    Guid? ParentId,
    int SortOrder,
    bool IsVisible = true)
{
    public int? ContentType { get; init; }
}

public sealed record CategoryResponse(
    Guid Id,
    Guid? ParentId,
    string Name,
    int SortOrder,
    bool IsVisible,
    IReadOnlyList<CategoryResponse> Children)
{
    /// <summary>
    /// Not nullable, unlike the request's, so it is 0 when not initialized.
    /// </summary>
    public int ContentType { get; init; }
}
