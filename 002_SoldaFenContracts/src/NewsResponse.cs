/*
 * Immutable news item with title, summary, publish flag and optional publish time.
 */
namespace SoldaFen.Contracts;

public sealed record NewsResponse(
    Guid Id,
    string Title,
    string Summary,
    bool IsPublished,
    DateTimeOffset? PublishedAtUtc);
