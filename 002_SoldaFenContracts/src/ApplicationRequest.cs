/*
 * Immutable record of the fields sent for an application, plus an optional content type.
 */
namespace SoldaFen.Contracts;

public sealed record ApplicationRequest(
    string AppKey,
    string Name,
    string ShortDescription,
    string Description,
    Guid CategoryId,
    bool IsVisible,
    int Status)
{
    /// <summary>
    /// Left null unless set in an object initializer.
    /// </summary>
    public int? ContentType { get; init; }
}
