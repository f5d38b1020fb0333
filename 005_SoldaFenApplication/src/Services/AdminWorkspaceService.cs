/*
 * Serves the admin screens' read models and applies owner and admin changes to users and system
 * settings through one ISoldaFenDataSession. Every public method starts with RequireAdmin, so a
 * missing, inactive or non-admin operator is refused before any other query runs. List methods
 * then check paging with ValidatePage. Reads are filtered by the operator's level, and entitlement
 * figures come from a new EntitlementService built per call. Each change adds an AdminAuditLog
 * with JSON of the before and after values and stores it with the entity in a single
 * SaveChangesAsync call.
 */
using System.Text.Json;
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Common;
using SoldaFen.Contracts;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;
namespace SoldaFen.Application.Services;
public sealed class AdminWorkspaceService
{ private readonly ISoldaFenDataSession data; private readonly IClock clock;
 public AdminWorkspaceService(ISoldaFenDataSession data,IClock clock)
 {
 this.data=data; this.clock=clock;
 }
 public Task<AdminDashboardResponse> GetDashboardAsync(Guid adminId,CancellationToken ct=default)
 { var admin = RequireAdmin(adminId);
  var pendingOrders = data.PaymentOrders.Where(x=>x.Status==PaymentOrderStatus.Pending);
  // Non-SuperAdmin admins count only Alipay and PayPal orders. GetPaymentsAsync applies the same
  // filter, so the count matches what they can list.
  if(admin.PermissionLevel!=PermissionLevel.SuperAdmin) pendingOrders = pendingOrders.Where(x=>x.Provider==PaymentProviderType.Alipay||x.Provider==PaymentProviderType.PayPal);
  int pending = pendingOrders.Count();
  var entitlements = new EntitlementService(data,clock);
  // The active-entitlement count covers only users with Active status, and each id gets its own
  // Balance call, so the cost grows with the number of active users.
  var userIds = data.Users.Where(x=>x.Status==UserStatus.Active).Select(x=>x.Id).ToList();
  // The figures, in order, are all users, active users with an active entitlement, applications,
  // published releases, feedback still Submitted or UnderReview, reviews, and the pending payment
  // count.
  return Task.FromResult(new AdminDashboardResponse(data.Users.Count(),userIds.Count(id=>entitlements.Balance(id).IsActive),data.Applications.Count(),data.Releases.Count(x=>x.Status==ReleaseStatus.Published),data.Feedback.Count(x=>x.Status==FeedbackStatus.Submitted||x.Status==FeedbackStatus.UnderReview),data.Reviews.Count(),pending));
 }
 public Task<IReadOnlyList<AdminUserResponse>> GetUsersAsync(Guid adminId,int skip=0,int take=50,CancellationToken ct=default,string? search=null)
 { RequireAdmin(adminId); ValidatePage(skip,take); var entitlements=new EntitlementService(data,clock);
   IQueryable<User> users=data.Users;
   string? normalizedSearch=search?.Trim();
   if(!string.IsNullOrEmpty(normalizedSearch))
   {
     // The search is trimmed first, so the 64-character limit applies to the trimmed text, and a
     // search of only whitespace acts as no search.
     if(normalizedSearch.Length>64) throw new ValidationException("Username search is limited to 64 characters.");
     string normalized=normalizedSearch.ToUpperInvariant();
     // SuperAdmin accounts are matched against the owner display name, not their stored username,
     // so a search cannot surface that username. ownerMatches is worked out once and used as a
     // constant inside the query.
     bool ownerMatches=SoldaFenControl.SystemOwnerDisplayName.Contains(normalizedSearch,StringComparison.OrdinalIgnoreCase);
     // Other users match when NormalizedUsername contains the upper-cased search; for example,
     // "ann" becomes "ANN".
     users=users.Where(user=>user.PermissionLevel==PermissionLevel.SuperAdmin?ownerMatches:user.NormalizedUsername.Contains(normalized));
   }
    // Ordering, Skip and Take run in the query before ToList. The projection then runs in memory
    // because it calls Balance for each user. SuperAdmin rows get a null id and the owner display
    // name, which is the same name Resolve gives that account.
    return Task.FromResult<IReadOnlyList<AdminUserResponse>>(users.OrderBy(x=>x.Username).ThenBy(x=>x.Id).Skip(skip).Take(take).ToList()
        .Select(x=>new AdminUserResponse(x.PermissionLevel==PermissionLevel.SuperAdmin?null:x.Id,x.PermissionLevel==PermissionLevel.SuperAdmin?SoldaFenControl.SystemOwnerDisplayName:x.Username,(int)x.PermissionLevel,(int)x.Status,entitlements.Balance(x.Id).ProjectedExpiresAtUtc,x.CreatedAtUtc)).ToList()); }
 public Task<IReadOnlyList<AdminPaymentResponse>> GetPaymentsAsync(Guid adminId,int skip=0,int take=50,CancellationToken ct=default)
 { var admin=RequireAdmin(adminId); ValidatePage(skip,take); var query=data.PaymentOrders; if(admin.PermissionLevel!=PermissionLevel.SuperAdmin) query=query.Where(x=>x.Provider==PaymentProviderType.Alipay||x.Provider==PaymentProviderType.PayPal); return Task.FromResult<IReadOnlyList<AdminPaymentResponse>>(query.OrderByDescending(x=>x.CreatedAtUtc).Skip(skip).Take(take).Select(x=>new AdminPaymentResponse(x.Id,x.UserId,x.Provider.ToString(),x.Months,x.Amount,x.Currency,x.Status.ToString(),x.ProviderReference,x.CreatedAtUtc,x.BusinessType.ToString())).ToList()); }
 public Task<IReadOnlyList<AdminAuditResponse>> GetAuditAsync(Guid adminId,int skip=0,int take=50,CancellationToken ct=default)
 { var admin = RequireAdmin(adminId);
   ValidatePage(skip,take);
   IQueryable<AdminAuditLog> query=data.AuditLogs;
   // Non-SuperAdmin admins see only the entries they made, while a SuperAdmin sees every entry.
   if(admin.PermissionLevel!=PermissionLevel.SuperAdmin)query=query.Where(x=>x.OperatorUserId==adminId);
    return Task.FromResult<IReadOnlyList<AdminAuditResponse>>(query.OrderByDescending(x=>x.CreatedAtUtc).Skip(skip).Take(take)
        .Select(x=>new AdminAuditResponse(x.Id,x.OperatorUserId,x.Action,x.TargetType,x.TargetId,x.BeforeJson,x.AfterJson,x.Reason,x.CreatedAtUtc)).ToList()); }
 /// <summary>
 /// The owner appoints or revokes admins: the target becomes User or Admin. The owner and the
 /// operator themselves cannot be changed here.
 /// </summary>
 public async Task ChangePermissionAsync(Guid ownerId,Guid userId,ChangePermissionRequest request,CancellationToken ct=default)
 { var owner=RequireAdmin(ownerId); if(owner.PermissionLevel!=PermissionLevel.SuperAdmin) throw new ForbiddenException("System owner permission required.");
  // The raw int is checked against the two enum values, so this method can never grant SuperAdmin
  // or Guest.
  if(request.PermissionLevel is not ((int)PermissionLevel.User or (int)PermissionLevel.Admin)) throw new ValidationException("Choose User or Admin permission.");
  var target=data.Users.SingleOrDefault(x=>x.Id==userId) ?? throw new NotFoundException("User not found.");
  if(target.PermissionLevel==PermissionLevel.SuperAdmin || target.Id==ownerId) throw new ForbiddenException("SuperAdmin and current operator cannot be changed here.");
  // If the request repeats the current level, the method returns early, so no sessions are
  // invalidated and no audit row is written.
  var before=target.PermissionLevel; if(before==(PermissionLevel)request.PermissionLevel) return;
  // Sessions are invalidated right after the change, with the same clock reading used for both.
  target.ChangePermission((PermissionLevel)request.PermissionLevel,clock.UtcNow); target.InvalidateSessions(clock.UtcNow);
  data.Add(new AdminAuditLog(ownerId,"UserPermissionChanged","User",userId.ToString(),JsonSerializer.Serialize(before),JsonSerializer.Serialize(target.PermissionLevel),null,clock.UtcNow));
  await data.SaveChangesAsync(ct); }
 public async Task<AdminUserResponse> SetUserStatusAsync(Guid adminId,Guid userId,SetUserStatusRequest request,CancellationToken ct=default)
 { var admin = RequireAdmin(adminId);
  var target = data.Users.SingleOrDefault(x=>x.Id==userId) ?? throw new NotFoundException("User not found.");
  // The checks run in this order: a missing target gives NotFound, a deletion-requested target
  // gives Conflict, the owner or the operator gives Forbidden, and an Admin target gives Forbidden
  // unless the operator is SuperAdmin.
  if(target.Status==UserStatus.DeletionRequested) throw new ConflictException("Deletion-requested users cannot be reactivated here.");
  if(target.PermissionLevel==PermissionLevel.SuperAdmin || target.Id==adminId) throw new ForbiddenException("SuperAdmin and current operator cannot be disabled here.");
  if(target.PermissionLevel==PermissionLevel.Admin && admin.PermissionLevel!=PermissionLevel.SuperAdmin)
   throw new ForbiddenException("Only SuperAdmin may change an Admin account status.");
  // A null Reason passes, because the lifted comparison null > 1000 is false.
  if(request.Reason?.Length>1000) throw new ValidationException("Reason is too long.");
  var before=target.Status;
  if(request.IsActive) target.Enable(clock.UtcNow); else target.Disable(clock.UtcNow);
  // The audit entry and save happen only when Enable or Disable actually changed the status. A
  // repeated request still returns the current state without writing anything.
  if(target.Status!=before)
  {
    data.Add(new AdminAuditLog(adminId,"UserStatusChanged","User",userId.ToString(),JsonSerializer.Serialize(before),JsonSerializer.Serialize(target.Status),request.Reason,clock.UtcNow));
    await data.SaveChangesAsync(ct);
  }
  // SuperAdmin targets were refused above, so the response can carry the real id and username. It
  // is built after the save and reflects the new status.
  var entitlement=new EntitlementService(data,clock).Balance(target.Id);
  return new AdminUserResponse(target.Id,target.Username,(int)target.PermissionLevel,(int)target.Status,entitlement.ProjectedExpiresAtUtc,target.CreatedAtUtc);
 }
 public async Task<SystemSettingsResponse> UpdateSettingsAsync(Guid operatorId,UpdateSystemSettingsRequest request,CancellationToken ct=default)
 { if(RequireAdmin(operatorId).PermissionLevel!=PermissionLevel.SuperAdmin) throw new ForbiddenException("Only SuperAdmin can update system settings.");
   // The accepted ranges are 5–1440 guest session minutes, 1–120 months for subscription and
   // feedback reward, 1–100 active devices, and a launcher version that Version.TryParse accepts.
   // That check also rejects null before Trim is called below.
   if(request.GuestSessionMinutes<5||request.GuestSessionMinutes>1440||request.DefaultSubscriptionMonths is<1 or>120||request.MinFeedbackRewardMonths is<1 or>120||request.MaxActiveDevices is<1 or>100||!Version.TryParse(request.MinimumLauncherVersion,out _)) throw new ValidationException("Invalid system settings.");
   var settings=data.Settings.SingleOrDefault() ?? throw new NotFoundException("System settings are not initialized.");
   PublicRegistrationMode? requestedMode=request.RegistrationMode; if(requestedMode is not null && !Enum.IsDefined(requestedMode.Value)) throw new ValidationException("Invalid registration mode.");
   // A mode change needs ExpectedRegistrationRevision to equal the stored revision, so an edit
   // based on an out-of-date view of the settings is refused.
   if(request.RegistrationMode is not null && request.ExpectedRegistrationRevision!=settings.RegistrationRevision) throw new ConflictException("Registration settings changed. Refresh and retry.");
   // When a mode is given, it decides both flags: Closed turns registration off and Password sets
   // without-email. With no mode, RegistrationEnabled is used and the stored without-email flag is
   // kept. For example, choosing Password while AccessMode is not Free makes both flags true and
   // throws Conflict.
   bool enabled=request.RegistrationMode is PublicRegistrationMode mode?mode!=PublicRegistrationMode.Closed:request.RegistrationEnabled; bool withoutEmail=request.RegistrationMode is PublicRegistrationMode selected?selected==PublicRegistrationMode.Password:settings.RegistrationWithoutEmail; if(enabled&&withoutEmail&&settings.AccessMode!=PlatformAccessMode.Free) throw new ConflictException("Password-only registration is available only in Free mode.");
  // The before snapshot is serialized before Update changes the entity. The two display flags
  // change only when the request supplies a value for them.
  var before=JsonSerializer.Serialize(ToResponse(settings));settings.Update(request.GuestSessionMinutes,request.DefaultSubscriptionMonths,request.MinFeedbackRewardMonths,request.MaxActiveDevices,request.MinimumLauncherVersion.Trim(),enabled,request.MaintenanceMode,clock.UtcNow,withoutEmail);if(request.ShowShowcaseItems is bool show)settings.SetShowShowcaseItems(show,clock.UtcNow);if(request.ShowPublicReviews is bool showReviews)settings.SetShowPublicReviews(showReviews,clock.UtcNow); var result=ToResponse(settings);
  data.Add(new AdminAuditLog(operatorId,"SystemSettingsChanged","SystemSettings",settings.Id.ToString(),before,JsonSerializer.Serialize(result),null,clock.UtcNow)); await data.SaveChangesAsync(ct); return result;
 }
 /// <summary>
 /// A missing operator is reported as Forbidden rather than NotFound, the same as an inactive or
 /// non-admin one.
 /// </summary>
 private User RequireAdmin(Guid userId){var u=data.Users.SingleOrDefault(x=>x.Id==userId)??throw new ForbiddenException("Operator not found.");if(u.Status!=UserStatus.Active||(u.PermissionLevel!=PermissionLevel.Admin&&u.PermissionLevel!=PermissionLevel.SuperAdmin))throw new ForbiddenException("Active Admin permission required.");return u;}
 /// <summary>
 /// skip must be 0 or more and take must be 1–100, so take 0 or take 101 is refused.
 /// </summary>
 private static void ValidatePage(int skip,int take){if(skip<0||take<1||take>100)throw new ValidationException("Page must contain 1-100 records.");}
 /// <summary>
 /// Example: RegistrationEnabled true with RegistrationWithoutEmail false maps to
 /// Email. When enabled is false the result is always Closed, whatever the email
 /// flag says.
 /// </summary>
 internal static SystemSettingsResponse ToResponse(SystemSettings x)=>new(x.GuestSessionMinutes,x.DefaultSubscriptionMonths,x.MinFeedbackRewardMonths,x.MaxActiveDevices,x.MinimumLauncherVersion,x.RegistrationEnabled,x.MaintenanceMode){ShowShowcaseItems=x.ShowShowcaseItems,ShowPublicReviews=x.ShowPublicReviews,RegistrationMode=x.RegistrationEnabled?x.RegistrationWithoutEmail?PublicRegistrationMode.Password:PublicRegistrationMode.Email:PublicRegistrationMode.Closed,RegistrationRevision=x.RegistrationRevision};
 }
