/*
 * Immutable records carry overview and news data between callers: public and admin overview
 * responses share one shape, requests carry edits, and the handoff records pair text or media with
 * language, role and file details.
 */
namespace SoldaFen.Contracts;

public sealed record OverviewResponse(string Description, IReadOnlyList<NewsResponse> News);
public sealed record AdminOverviewResponse(string Description, IReadOnlyList<NewsResponse> News);
public sealed record UpdateOverviewRequest(string Description);
public sealed record SaveNewsRequest(string Title, string Summary, bool IsPublished);
public sealed record HandoffText(string Language, string Field, string Value);
/// <summary>
/// Values such as Sha256, Length, Width and Height are only carried here; nothing in these records
/// checks them against the file at RelativePath.
/// </summary>
public sealed record HandoffMedia(
    string Role,
    int Order,
    string AltText,
    string RelativePath,
    string Sha256,
    long Length,
    int Width,
    int Height,
    string Format);
