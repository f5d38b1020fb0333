/*
 * Decides whether a user may use the platform, based on the global access mode and the user's
 * subscription ledger, and lets a SuperAdmin switch that mode. Each read takes one settings
 * snapshot, and its entitlement sequence limits which ledger entries and mode changes count, so
 * the mode and the balance agree. FrozenSubscription.Calculate does the balance arithmetic against
 * the current clock. A mode change runs in a transaction with version checks and saves the change
 * record and its audit log together.
 */
using System.Text.Json;
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Contracts;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;
using SoldaFen.Domain.Services;

namespace SoldaFen.Application.Services;

public sealed class EntitlementService(ISoldaFenDataSession data, IClock clock)
{
    public PlatformModeResponse GetMode() { var s = Snapshot(); return new(s.Mode.ToString(), s.Version, s.ChangedAt); }
    /// <summary>
    /// With no settings row, the snapshot falls back to Free mode with version and sequence 0, so
    /// every active user gets access.
    /// </summary>
    private (PlatformAccessMode Mode, long Version, long Sequence, DateTimeOffset? ChangedAt) Snapshot() { var x = data.Settings.Select(s => new { s.AccessMode, s.ModeVersion, s.EntitlementSequence, s.ModeChangedAtUtc }).SingleOrDefault(); return (x?.AccessMode ?? PlatformAccessMode.Free, x?.ModeVersion ?? 0, x?.EntitlementSequence ?? 0, x?.ModeChangedAtUtc); }
    /// <summary>
    /// Only rows with Sequence at or below the snapshot count: with sequence 7, an entry written at
    /// 8 after the snapshot is ignored.
    /// </summary>
    private SubscriptionBalance Balance(Guid userId, long sequence) => FrozenSubscription.Calculate(data.SubscriptionLedger.Where(x => x.UserId == userId && x.Sequence <= sequence).ToList(), data.ModeChanges.Where(x => x.Sequence <= sequence).ToList(), clock.UtcNow);
    public SubscriptionBalance Balance(Guid userId) => Balance(userId, Snapshot().Sequence);
    /// <summary>
    /// Inactive users are refused even in Free mode, while Free mode grants access without reading
    /// the ledger.
    /// </summary>
    public bool CanUse(User user) { if (user.Status != UserStatus.Active) return false; var s = Snapshot(); return s.Mode == PlatformAccessMode.Free || Balance(user.Id, s.Sequence).IsActive; }
    public EntitlementResponse Get(Guid userId)
    {
        var user = data.Users.SingleOrDefault(x => x.Id == userId) ?? throw new ForbiddenException("User not found.");
        var s = Snapshot();
        var balance = Balance(userId, s.Sequence);
        // Grouping runs in memory after AsEnumerable, and null month or day deltas count as 0 in
        // each per-type sum.
        var sources = data.SubscriptionLedger.Where(x => x.UserId == userId && x.Sequence <= s.Sequence).AsEnumerable()
            .GroupBy(x => x.Type).Select(x => new EntitlementSourceResponse(x.Key.ToString(), x.Sum(y => y.DeltaMonths ?? 0), x.Sum(y => y.DeltaDays ?? 0))).ToList();
        // The access flag repeats the CanUse rule but uses the snapshot already taken, so it
        // agrees with the balance shown.
        return new EntitlementResponse(
            s.Mode.ToString(),
            balance.IsFrozen,
            balance.RemainingTicks,
            balance.PendingMonths,
            balance.PendingDays,
            balance.ProjectedExpiresAtUtc,
            user.Status == UserStatus.Active && (s.Mode == PlatformAccessMode.Free || balance.IsActive),
            sources.Sum(x => x.Months),
            sources);
    }
    public async Task<PlatformModeResponse> ChangeModeAsync(Guid actorId, ChangePlatformModeRequest request, CancellationToken ct = default) => await data.ExecuteInTransactionAsync(async token =>
    {
        var actor = data.Users.SingleOrDefault(x => x.Id == actorId);
        if (actor?.Status != UserStatus.Active || actor.PermissionLevel != PermissionLevel.SuperAdmin) throw new ForbiddenException("Only SuperAdmin can change platform mode.");
        if (!request.Confirmed || string.IsNullOrWhiteSpace(request.Reason) || request.Reason.Length > 1000) throw new ValidationException("Confirmation and a reason are required.");
        var settings = data.Settings.SingleOrDefault() ?? throw new NotFoundException("System settings are not initialized.");
        // Both the caller's expected version and the loaded settings must match, e.g. expected 3
        // against stored 4 throws a conflict.
        var before = GetMode(); if (request.ExpectedVersion != before.Version || settings.ModeVersion != before.Version) throw new ConflictException("Platform mode changed. Refresh and confirm again.");
        var mode = request.Free ? PlatformAccessMode.Free : PlatformAccessMode.Subscription;
        // Choosing the current mode again returns early, with no change record or audit entry.
        if (mode == settings.AccessMode) return GetMode();
        if (mode == PlatformAccessMode.Subscription && settings.RegistrationEnabled && settings.RegistrationWithoutEmail) throw new ConflictException("Close password-only registration or switch to email registration before enabling subscriptions.");
        var changedAt = clock.UtcNow.ToUniversalTime();
        var change = new PlatformModeChange(settings.AccessMode, mode, settings.NextEntitlementSequence(), actorId, request.Reason.Trim(), changedAt);
        settings.ChangeAccessMode(mode, changedAt);
        // ModeVersion and ModeChangedAtUtc are read after ChangeAccessMode, so the response
        // carries the new values.
        var after = new PlatformModeResponse(mode.ToString(), settings.ModeVersion, settings.ModeChangedAtUtc);
        data.Add(change);
        data.Add(new AdminAuditLog(actorId, "PlatformAccessModeChanged", "PlatformModeChange", change.Id.ToString(), JsonSerializer.Serialize(before), JsonSerializer.Serialize(after), request.Reason.Trim(), changedAt));
        await data.SaveChangesAsync(token);
        return after;
    }, ct);
}
