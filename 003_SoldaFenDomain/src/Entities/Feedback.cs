/*
 * Models a user's feedback on one application version, created as Submitted with trimmed title and
 * content and an optional idempotency key. Review moves it between statuses under fixed rules and
 * records the reviewer and time, while MarkRewarded sets the reward months once. Both are
 * internal, so status and reward changes come only from code inside the domain assembly.
 */
using SoldaFen.Domain.Enums;

namespace SoldaFen.Domain.Entities;

public sealed class Feedback : EntityBase
{
    public Guid UserId { get; private set; }
    public Guid ApplicationId { get; private set; }
    public string ApplicationVersion { get; private set; } = string.Empty;
    public string Title { get; private set; } = string.Empty;
    public string Content { get; private set; } = string.Empty;
    public string? IdempotencyKey { get; private set; }
    private Feedback() { }

    public Feedback(
        Guid userId,
        Guid applicationId,
        string applicationVersion,
        string title,
        string content,
        DateTimeOffset now,
        string? idempotencyKey = null)
    {
        UserId = userId;
        ApplicationId = applicationId;
        ApplicationVersion = applicationVersion;
        Title = title.Trim();
        Content = content.Trim();
        IdempotencyKey = idempotencyKey;
        Status = FeedbackStatus.Submitted;
        CreatedAtUtc = now;
        UpdatedAtUtc = now;
    }

    public FeedbackStatus Status { get; private set; }
    public int? RewardMonths { get; private set; }
    public string? AdminComment { get; private set; }
    public Guid? ReviewedBy { get; private set; }
    public DateTimeOffset? ReviewedAtUtc { get; private set; }
    public DateTimeOffset CreatedAtUtc { get; private set; }
    public DateTimeOffset UpdatedAtUtc { get; private set; }

    internal void Review(
        FeedbackStatus status,
        string? comment,
        Guid reviewerId,
        DateTimeOffset now)
    {
        // Rejects any change out of Closed and any move back to Submitted; once the feedback is in
        // a reward state, only Closed or the same state is allowed, e.g. from Rewarded, Closed or
        // Rewarded pass but PartiallyRewarded throws.
        var invalid = Status == FeedbackStatus.Closed
                      || status == FeedbackStatus.Submitted
                      || (Status is FeedbackStatus.ResolvedPendingReward
                           or FeedbackStatus.PartiallyRewarded
                           or FeedbackStatus.Rewarded
                           && status != FeedbackStatus.Closed
                           && status != Status);
        if (invalid)
        {
            throw new InvalidOperationException("Invalid feedback status transition.");
        }

        Status = status;
        AdminComment = comment;
        ReviewedBy = reviewerId;
        ReviewedAtUtc = now;
        UpdatedAtUtc = now;
    }

    internal void MarkRewarded(int months, Guid reviewerId, DateTimeOffset now)
    {
        // A second call throws even with the same months, since any non-null RewardMonths counts
        // as rewarded, and Status is not changed here.
        if (RewardMonths is not null)
        {
            throw new InvalidOperationException("Feedback was already rewarded.");
        }

        RewardMonths = months;
        ReviewedBy = reviewerId;
        ReviewedAtUtc = now;
        UpdatedAtUtc = now;
    }
}
