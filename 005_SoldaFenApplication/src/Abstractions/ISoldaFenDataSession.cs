/*
 * Exposes each stored entity set as a queryable, plus adding entities, saving pending changes and
 * running work inside a transaction. Callers read through the query properties, register new
 * entities with Add, then persist them with SaveChangesAsync, optionally wrapping the whole unit
 * of work in ExecuteInTransactionAsync.
 */
using SoldaFen.Domain.Entities;

namespace SoldaFen.Application.Abstractions;

public interface ISoldaFenDataSession
{
    IQueryable<User> Users { get; }
    IQueryable<AccountChallenge> AccountChallenges { get; }
    IQueryable<AccountRecoveryCode> AccountRecoveryCodes { get; }
    IQueryable<AccountCreationBatch> AccountCreationBatches { get; }
    IQueryable<SubscriptionLedgerEntry> SubscriptionLedger { get; }
    IQueryable<SoftwareCategory> Categories { get; }
    IQueryable<SoftwareApplication> Applications { get; }
    IQueryable<SoftwareRelease> Releases { get; }
    IQueryable<Feedback> Feedback { get; }
    IQueryable<FeedbackAttachment> FeedbackAttachments { get; }
    IQueryable<Review> Reviews { get; }
    IQueryable<PaymentOrder> PaymentOrders { get; }
    IQueryable<AdminAuditLog> AuditLogs { get; }
    IQueryable<SystemSettings> Settings { get; }
    IQueryable<PlatformModeChange> ModeChanges { get; }
    IQueryable<DonationRecord> Donations { get; }
    IQueryable<HubOverviewContent> HubOverview { get; }
    IQueryable<HubNewsItem> HubNews { get; }
    IQueryable<GuestAccessPolicy> GuestAccessPolicies { get; }
    IQueryable<AuthenticatorDevice> AuthenticatorDevices { get; }
    /// <summary>
    /// Accepts only types that derive from EntityBase.
    /// </summary>
    void Add<T>(T entity) where T : EntityBase;
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The action receives a cancellation token, and the T it produces is handed back to the
    /// caller.
    /// </summary>
    Task<T> ExecuteInTransactionAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken cancellationToken = default);
}
