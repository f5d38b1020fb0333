/*
 * Computes a subscription balance by replaying grants and platform mode changes in sequence order,
 * skipping events after now. In Free mode time is frozen: grants queue as pending months and days,
 * and a paid expiry turns into remaining ticks; switching to a paid mode turns that frozen balance
 * back into an expiry. SubscriptionPeriod.Extend separately adds whole months to an expiry.
 */
using System.Linq;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;

namespace SoldaFen.Domain.Services;

public sealed record SubscriptionBalance(
    bool IsFrozen,
    long RemainingTicks,
    int PendingMonths,
    int PendingDays,
    DateTimeOffset? ProjectedExpiresAtUtc)
{
    public bool IsActive => RemainingTicks > 0 || PendingMonths > 0 || PendingDays > 0;
}

public static class FrozenSubscription
{
    public static SubscriptionBalance Calculate(
        IEnumerable<SubscriptionLedgerEntry> grants,
        IEnumerable<PlatformModeChange> changes,
        DateTimeOffset now)
    {
        now = now.ToUniversalTime();
        // Ties on Sequence fall back to creation time, and grants and changes share one ordering.
        var events = grants.Select(x => (x.Sequence, x.CreatedAtUtc, LedgerEntry: x, ModeChange: (PlatformModeChange)null))
            .Concat(changes.Select(x => (x.Sequence, x.CreatedAtUtc, LedgerEntry: (SubscriptionLedgerEntry)null, ModeChange: x)))
            .Where(x => x.CreatedAtUtc <= now)
            .OrderBy(x => x.Sequence)
            .ThenBy(x => x.CreatedAtUtc)
            .ToList();

        var mode = PlatformAccessMode.Free;
        DateTimeOffset? finite = null;
        var remainingTicks = 0L;
        var pending = new List<(int Months, int Days)>();

        foreach (var ev in events)
        {
            var at = ev.CreatedAtUtc.ToUniversalTime();
            if (ev.ModeChange is { } change)
            {
                if (change.After == PlatformAccessMode.Free)
                {
                    remainingTicks = Math.Max(0, finite switch
                    {
                        { } expires => (expires - at).Ticks,
                        _ => 0
                    });
                    finite = null;
                }
                else
                {
                    // E.g. 5 days frozen plus pending grants of 1 month and 2 days, switched to
                    // paid at T, gives T plus 5 days, then plus 1 month, then plus 2 days.
                    finite = Project(at.AddTicks(remainingTicks));
                    remainingTicks = 0;
                    pending.Clear();
                }

                mode = change.After;
                continue;
            }

            var grant = ev.LedgerEntry!;
            if (mode == PlatformAccessMode.Free)
            {
                pending.Add((grant.DeltaMonths ?? 0, grant.DeltaDays ?? 0));
                continue;
            }

            // In paid mode a grant extends from the later of the current expiry and the event
            // time, adding months before days, so time after a lapse is not counted.
            var anchor = finite is { } current && current > at ? current : at;
            anchor = anchor.AddMonths(grant.DeltaMonths ?? 0);
            finite = anchor.AddDays(grant.DeltaDays ?? 0);
        }

        if (mode == PlatformAccessMode.Free)
        {
            // The frozen result projects its expiry from now, and that expiry is null when no
            // ticks and no pending grants are held.
            return new(true, remainingTicks, pending.Sum(x => x.Months), pending.Sum(x => x.Days),
                remainingTicks > 0 || pending.Count > 0 ? Project(now.AddTicks(remainingTicks)) : null);
        }

        var remaining = Math.Max(0L, (finite - now)?.Ticks ?? 0);
        return new(false, remaining, 0, 0, finite);

        DateTimeOffset Project(DateTimeOffset anchor)
        {
            foreach (var grant in pending)
            {
                anchor = anchor.AddMonths(grant.Months).AddDays(grant.Days);
            }

            return anchor;
        }
    }
}

public static class SubscriptionPeriod
{
    public static DateTimeOffset Extend(
        DateTimeOffset? currentExpiration,
        DateTimeOffset now,
        int months)
    {
        if (months <= 0) throw new ArgumentOutOfRangeException(nameof(months));
        // A null or past expiry starts from now, since comparing null gives false.
        var start = currentExpiration > now ? currentExpiration.Value : now;
        return start.AddMonths(months);
    }
}
