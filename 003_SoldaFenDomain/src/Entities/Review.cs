/*
 * Stores one user's rating and text for an application, with an optional ten-point rating and a
 * hidden flag. Update and SetHidden are the only ways to change it, and each stamps UpdatedAtUtc.
 */
namespace SoldaFen.Domain.Entities;

public sealed class Review : EntityBase
{
    private Review() { }

    public Review(Guid userId, Guid applicationId, int rating, string content,
        DateTimeOffset now)
    {
        UserId = userId; ApplicationId = applicationId; Rating = rating;
        Content = content; CreatedAtUtc = now; UpdatedAtUtc = now;
    }

    public Guid UserId { get; private set; }
    public Guid ApplicationId { get; private set; }
    public int Rating { get; private set; }
    public string Content { get; private set; } = string.Empty;
    /// <summary>
    /// Null after construction; only Update sets it.
    /// </summary>
    public int? RatingOutOfTen { get; private set; }
    public bool IsHidden { get; private set; }
    public DateTimeOffset CreatedAtUtc { get; private set; }
    public DateTimeOffset UpdatedAtUtc { get; private set; }

    /// <summary>
    /// Every field is overwritten, so passing null for ratingOutOfTen clears any earlier value.
    /// </summary>
    internal void Update(int rating, int? ratingOutOfTen, string content, DateTimeOffset now)
    {
        Rating = rating; RatingOutOfTen = ratingOutOfTen; Content = content;
        UpdatedAtUtc = now;
    }

    internal void SetHidden(bool hidden, DateTimeOffset now)
    {
        IsHidden = hidden; UpdatedAtUtc = now;
    }
}
