/*
 * Immutable request and response records for reviewing user feedback, returning feedback with its
 * attachment metadata, upserting a rating review and hiding or showing a review.
 */
using System;
using System.Collections.Generic;

namespace SoldaFen.Contracts;

public sealed record ReviewFeedbackRequest(int Status, string? AdminComment, int? RewardMonths);

public sealed record FeedbackAttachmentResponse(Guid Id, string MimeType, long Size);

public sealed record FeedbackResponse(Guid Id, Guid UserId, Guid ApplicationId, string? ApplicationVersion, string Title, string Content, int Status, int? RewardMonths, string? AdminComment, Guid? ReviewedBy, DateTimeOffset? ReviewedAtUtc, DateTimeOffset CreatedAtUtc, IReadOnlyList<FeedbackAttachmentResponse> Attachments);

public sealed record UpsertReviewRequest(int Rating, string? Content)
{
    /// <summary>
    /// Defaults to 5 when an initializer omits it; nothing here checks Rating against it.
    /// </summary>
    public int RatingScale { get; init; } = 5;
}

public sealed record SetReviewVisibilityRequest(bool IsHidden, string Reason);
