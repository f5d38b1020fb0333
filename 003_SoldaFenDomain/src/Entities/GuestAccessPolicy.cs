/*
 * Holds three admin-edited records: the guest access window, the hub overview text and hub news
 * items. Every GuestAccessPolicy and HubOverviewContent built through its constructor gets the
 * same fixed SingletonId. After construction their internal Update methods are the only way to
 * change them, so edits go through code in this assembly. Each update stamps the time the caller
 * supplies rather than reading a clock.
 */
namespace SoldaFen.Domain.Entities;

public sealed class GuestAccessPolicy : EntityBase
{
    public static readonly Guid SingletonId = Guid.Parse("f0ae3ab5-b874-4ff9-95d4-6279e758759e");
    private GuestAccessPolicy() { }
    public GuestAccessPolicy(bool enabled, int mode, DateTimeOffset? startsAtUtc,
        DateTimeOffset? expiresAtUtc, DateTimeOffset now)
    {
        Id = SingletonId;
        Update(enabled, mode, startsAtUtc, expiresAtUtc, now);
    }

    public bool Enabled { get; private set; }
    public int Mode { get; private set; }
    public DateTimeOffset? StartsAtUtc { get; private set; }
    public DateTimeOffset? ExpiresAtUtc { get; private set; }
    public Guid Version { get; private set; }
    public DateTimeOffset UpdatedAtUtc { get; private set; }

    /// <summary>
    /// Active only when enabled and both bounds are set, with start inclusive and expiry exclusive.
    /// For example, with a start of 10:00 and an expiry of 12:00 it is true at 10:00 and false at
    /// 12:00. A null bound makes it false even when enabled.
    /// </summary>
    public bool IsActive(DateTimeOffset now) => Enabled
        && StartsAtUtc is not null && StartsAtUtc <= now
        && ExpiresAtUtc is not null && ExpiresAtUtc > now;

    internal void Update(bool enabled, int mode, DateTimeOffset? startsAtUtc,
        DateTimeOffset? expiresAtUtc, DateTimeOffset now)
    {
        Enabled = enabled; Mode = mode;
        // Disabling throws away the supplied dates and clears both bounds, so turning the policy
        // on again needs fresh dates.
        StartsAtUtc = enabled ? startsAtUtc : null; ExpiresAtUtc = enabled ? expiresAtUtc : null;
        // A new random Version is issued on every update, even when the values are unchanged, so a
        // holder of an older Version can tell that the policy was rewritten.
        Version = Guid.NewGuid(); UpdatedAtUtc = now;
    }
}

public sealed class HubOverviewContent : EntityBase
{
    public static readonly Guid SingletonId = Guid.Parse("5aa7a1f1-77eb-4e5c-a350-696db19b91d2");
    private HubOverviewContent() { }

    public HubOverviewContent(string description, DateTimeOffset now)
    { Id = SingletonId; Description = description; UpdatedAtUtc = now; }

    public string Description { get; private set; } = string.Empty;
    public DateTimeOffset UpdatedAtUtc { get; private set; }

    internal void Update(string description, DateTimeOffset now)
    { Description = description; UpdatedAtUtc = now; }
}

public sealed class HubNewsItem : EntityBase
{
    private HubNewsItem() { }
    public HubNewsItem(string title, string summary, bool isPublished, DateTimeOffset now)
    {
        Title = title; Summary = summary; IsPublished = isPublished;
        CreatedAtUtc = now; UpdatedAtUtc = now;
        PublishedAtUtc = isPublished ? now : null;
    }

    public string Title { get; private set; } = string.Empty;
    public string Summary { get; private set; } = string.Empty;
    public bool IsPublished { get; private set; }
    public DateTimeOffset? PublishedAtUtc { get; private set; }
    public DateTimeOffset CreatedAtUtc { get; private set; }
    public DateTimeOffset UpdatedAtUtc { get; private set; }

    internal void Update(string title, string summary, bool isPublished, DateTimeOffset now)
    {
        Title = title; Summary = summary;
        // PublishedAtUtc is set only on the move from unpublished to published. Publishing again
        // keeps the first time, and unpublishing leaves the old timestamp in place.
        if (isPublished && !IsPublished) PublishedAtUtc = now;
        IsPublished = isPublished; UpdatedAtUtc = now;
    }
}
