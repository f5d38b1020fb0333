/*
 * Immutable review data with a derived ten-point score.
 */
namespace SoldaFen.Contracts;

public sealed record ReviewResponse(
    Guid Id,
    Guid UserId,
    Guid ApplicationId,
    int Rating,
    string Content,
    bool IsHidden,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc)
{
    public int? RatingOutOfTen { get; init; }
    /// <summary>
    /// Uses RatingOutOfTen when it is set, otherwise doubles Rating, so Rating 4 gives 8.
    /// </summary>
    public int ScoreOutOfTen => RatingOutOfTen ?? Rating * 2;
}
