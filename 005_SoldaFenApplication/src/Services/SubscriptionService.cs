/*
 * Extends a user's subscription inside one data transaction and lists its ledger history.
 * ApplyExtensionAsync validates input and operator rights, replays earlier results by idempotency
 * key, computes the new expiry, then adds a sequenced ledger entry and an audit record before a
 * single save.
 */
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Contracts;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;
using SoldaFen.Domain.Services;
using System.Text.Json;
namespace SoldaFen.Application.Services;
public sealed class SubscriptionService(ISoldaFenDataSession data, IClock clock)
{ private readonly ISoldaFenDataSession _data=data; private readonly IClock _clock=clock;
/// <summary>
/// Admin grants have no related order or feedback, so both ids are null, and the replay check
/// compares against null.
/// </summary>
public Task<SubscriptionResponse> GrantAsync(Guid operatorId, ExtendSubscriptionRequest request,CancellationToken cancellationToken=default)=>ExtendAsync(operatorId, request.UserId, request.Months, SubscriptionLedgerType.AdminGrant,request.IdempotencyKey, request.Reason, null,null,cancellationToken);
/// <summary>
/// Runs ApplyExtensionAsync as the transaction body with the token the session passes in.
/// </summary>
internal Task<SubscriptionResponse> ExtendAsync(Guid operatorId, Guid userId,int months,SubscriptionLedgerType type,string idempotencyKey,string reason,Guid? relatedOrderId,Guid? relatedFeedbackId,CancellationToken cancellationToken)=>_data.ExecuteInTransactionAsync(ct=>ApplyExtensionAsync(operatorId,userId,months,type,idempotencyKey,reason,relatedOrderId,relatedFeedbackId,ct),cancellationToken);
/// <summary>
/// All checks happen before any writes: months must be 1 to 120, the key must be non-blank and at
/// most 128 characters, and the operator must be Active with Admin or SuperAdmin.
/// </summary>
internal async Task<SubscriptionResponse> ApplyExtensionAsync(Guid operatorId, Guid userId,int months,SubscriptionLedgerType type,string idempotencyKey,string reason,Guid? relatedOrderId,Guid? relatedFeedbackId,CancellationToken cancellationToken)
{ if(months<1||months>120) throw new ValidationException("Months must be between 1 and 120."); if(string.IsNullOrWhiteSpace(idempotencyKey)||idempotencyKey.Length>128) throw new ValidationException("A valid idempotency key is required."); var operatorUser=_data.Users.SingleOrDefault(x=>x.Id==operatorId)??throw new ForbiddenException("Operator not found."); if(operatorUser.Status!=UserStatus.Active || operatorUser.PermissionLevel is not (PermissionLevel.Admin or PermissionLevel.SuperAdmin)) throw new ForbiddenException("Active Admin permission required.");
// A reused key returns the stored result with the replay flag true only when user, type, months
// and both related ids match; reason and operator are not compared.
var existing=_data.SubscriptionLedger.SingleOrDefault(x=>x.IdempotencyKey==idempotencyKey); if(existing is not null){ if(existing.UserId!=userId || existing.Type!=type || existing.DeltaMonths!=months || existing.RelatedOrderId!=relatedOrderId || existing.RelatedFeedbackId!=relatedFeedbackId) throw new ConflictException("Idempotency key was already used for a different subscription operation."); return new SubscriptionResponse(existing.UserId,existing.NewExpiresAtUtc,true);}
// The extension starts from the projected expiry from EntitlementService, not from the user's
// stored value.
var user=_data.Users.SingleOrDefault(x=>x.Id==userId)??throw new NotFoundException("User not found."); var now=_clock.UtcNow.ToUniversalTime(); var oldExpiresAt=new EntitlementService(_data,_clock).Balance(userId).ProjectedExpiresAtUtc; var newExpiresAt=SubscriptionPeriod.Extend(oldExpiresAt,now,months);
// Settings are created on first use so the sequence counter exists before the entry is numbered.
user.SetSubscriptionExpiration(newExpiresAt,now); var settings=_data.Settings.SingleOrDefault(); if(settings is null) _data.Add(settings=new SystemSettings(now,true,false));
var entry=new SubscriptionLedgerEntry(userId,type,months,oldExpiresAt,newExpiresAt,idempotencyKey,now,relatedOrderId,relatedFeedbackId,operatorId,reason); entry.SetSequence(settings.NextEntitlementSequence()); _data.Add(entry);
// This one save persists the user change, ledger entry, settings and audit record; expiry values
// are stored as JSON.
_data.Add(new AdminAuditLog(operatorId,"SubscriptionExtended","User",userId.ToString(),JsonSerializer.Serialize(oldExpiresAt),JsonSerializer.Serialize(newExpiresAt),reason,now)); await _data.SaveChangesAsync(cancellationToken); return new SubscriptionResponse(userId,newExpiresAt,false);
}
/// <summary>
/// The query runs synchronously, returning all of the user's rows with the newest CreatedAtUtc
/// first.
/// </summary>
public async Task<IReadOnlyList<SubscriptionLedgerResponse>>GetHistoryAsync(Guid userId,CancellationToken cancellationToken=default){ await Task.CompletedTask; return _data.SubscriptionLedger.Where(x=>x.UserId==userId).OrderByDescending(x=>x.CreatedAtUtc).Select(x=>new SubscriptionLedgerResponse(x.Id,x.Type.ToString(),x.DeltaMonths,x.OldExpiresAtUtc,x.NewExpiresAtUtc,x.IdempotencyKey,x.CreatedAtUtc,x.Reason)).ToList();}
}
