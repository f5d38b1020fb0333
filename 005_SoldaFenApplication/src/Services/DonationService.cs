/*
 * Creates donation and subscription payment orders and moves orders through their statuses, with
 * each write wrapped in data.ExecuteInTransactionAsync. The create paths check the user, compare
 * the platform mode and its version from EntitlementService with the request, and validate input.
 * A repeated idempotency key then returns the earlier order, and otherwise a new order is added
 * and saved. ActAsync checks the caller's permission and the status transition. When a
 * subscription order is confirmed, it hands that order to SubscriptionService to extend the
 * owner's subscription, then writes an audit log before the single save.
 */
using SoldaFen.Application.Abstractions;
using SoldaFen.Common;
using SoldaFen.Application.Common;
using SoldaFen.Contracts;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;

namespace SoldaFen.Application.Services;
public sealed class DonationService(ISoldaFenDataSession data, IClock clock,
PaymentPageService page,SubscriptionService subscriptions)
{
 public Task<DonationResponse> CreateAsync(Guid userId,DonationCreateRequest request,CancellationToken ct=default)
  =>data.ExecuteInTransactionAsync(async token=>
  {
   var user=data.Users.SingleOrDefault(x=>x.Id==userId);
   if(user is null||user.Status!=UserStatus.Active)throw new ForbiddenException("Active account required.");
   // EntitlementService is built on each call over the same session and clock, so it reads mode
   // state inside this transaction.
   var mode=new EntitlementService(data,clock).GetMode();
   // Donations need Free mode and the mode version the page was loaded with; a page loaded before
   // a mode change fails here.
   if(mode.Mode!="Free"||mode.Version!=request.ModeVersion)
    throw new ConflictException("Platform mode changed. Refresh the payment page.");
   // The provider must be 1 to 3 and the key 1 to 128 non-blank characters; the terms version must
   // equal the current DonationNotice.Version.
   if(!DonationNotice.ValidAmount(request.Currency,request.Amount)
    ||!request.Consent||request.TermsVersion!=DonationNotice.Version
    ||string.IsNullOrWhiteSpace(request.IdempotencyKey)||request.IdempotencyKey.Length>128
    ||request.Provider is<1 or>3)
    throw new ValidationException("Valid integer amount, currency and current consent are required.");
   // This runs before the idempotency lookup, so a replayed key still passes every check above.
   page.RequireChannel(request.Provider,request.Currency);
   // Keys are looked up across all users' orders, so another user's key reaches the mismatch
   // conflict below.
   var existing=data.PaymentOrders.SingleOrDefault(x=>x.IdempotencyKey==request.IdempotencyKey);
   if(existing is not null)
   {
    // A replay must match user, type, amount, currency and provider; the terms version is not
    // compared.
    if(existing.UserId!=userId || existing.BusinessType!=PaymentBusinessType.Donation||
      existing.Amount!=request.Amount||existing.Currency!=request.Currency||
      (int)existing.Provider!=request.Provider)throw new ConflictException("Idempotency key was used for a different order.");
    return ToResponse(existing);
   }
   var now=clock.UtcNow.ToUniversalTime();
   // Donation orders carry 0 months.
   var order=new PaymentOrder(userId,(PaymentProviderType)request.Provider,0,request.Amount,
    request.Currency,request.IdempotencyKey,now);
   order.SetDonation(request.TermsVersion,now);
   // The order and its DonationRecord are saved by one SaveChangesAsync; the record takes order.Id
   // before that save.
   data.Add(order);data.Add(new DonationRecord(order.Id,now));
   await data.SaveChangesAsync(token);
   return ToResponse(order);
  },ct);
 /// <summary>
 /// A pending subscription order for the months asked, only in Subscription mode. The same key
 /// returns the first order; an admin's verification then extends the subscription in ActAsync.
 /// </summary>
 public Task<PaymentOrderResponse> CreateSubscriptionOrderAsync(Guid userId,SubscriptionOrderRequest request,CancellationToken ct=default)
  =>data.ExecuteInTransactionAsync(async token=>
  {
   var user=data.Users.SingleOrDefault(x=>x.Id==userId);
   if(user is null||user.Status!=UserStatus.Active)throw new ForbiddenException("Active account required.");
   var mode=new EntitlementService(data,clock).GetMode();
   // The version is checked before the mode name, so a stale page reports a mode change first.
   if(mode.Version!=request.ModeVersion)throw new ConflictException("Platform mode changed. Refresh the payment page.");
   if(mode.Mode!="Subscription")throw new ConflictException("Subscription purchases are unavailable in Free mode.");
   var paymentPage=page.Get();
   if(request.Months is<1 or>120||string.IsNullOrWhiteSpace(request.IdempotencyKey)
    ||request.IdempotencyKey.Length>128||request.Provider is<1 or>3)
    throw new ValidationException("Valid months, provider and idempotency key are required.");
   page.RequireChannel(request.Provider,paymentPage.SubscriptionCurrency);
   // `is not > 0` rejects both a null and a non-positive price.
   if(paymentPage.MonthlyPrice is not>0)throw new ValidationException("No monthly price is configured.");
   // For example, a monthly price of 30 for 12 months gives 360.
   var amount=paymentPage.MonthlyPrice.Value*request.Months;
   var existing=data.PaymentOrders.SingleOrDefault(x=>x.IdempotencyKey==request.IdempotencyKey);
   if(existing is not null)
   {
    // Amount and currency are not compared, so a replay after a price change returns the first
    // order with its original amount.
    if(existing.UserId!=userId||existing.BusinessType!=PaymentBusinessType.Subscription||existing.Months!=request.Months
      ||(int)existing.Provider!=request.Provider)throw new ConflictException("Idempotency key was used for a different order.");
    return Result(existing);
   }
   // The currency comes from the payment page, not the request.
   var order=new PaymentOrder(userId,(PaymentProviderType)request.Provider,request.Months,amount,paymentPage.SubscriptionCurrency,
    request.IdempotencyKey,clock.UtcNow.ToUniversalTime());
   data.Add(order);
   await data.SaveChangesAsync(token);
   return Result(order);
  },ct);
 /// <summary>
 /// Only donation orders, newest first; AsEnumerable makes ToResponse run in memory.
 /// </summary>
 public IReadOnlyList<DonationResponse> GetMine(Guid userId)=>data.PaymentOrders
  .Where(x=>x.UserId==userId&&x.BusinessType==PaymentBusinessType.Donation).OrderByDescending(x=>x.CreatedAtUtc)
  .AsEnumerable().Select(ToResponse).ToList();
 public Task<PaymentOrderResponse> ActAsync(Guid actorId,Guid orderId,DonationActionRequest request,CancellationToken ct=default)
  =>data.ExecuteInTransactionAsync(async token=>{
   var actor=data.Users.SingleOrDefault(x=>x.Id==actorId);var order=data.PaymentOrders.SingleOrDefault(x=>x.Id==orderId);
   if(order is null)throw new NotFoundException("Order not found.");
   // Full admin rights need an active Admin or SuperAdmin.
   var admin=actor is not null&&actor.Status==UserStatus.Active
    &&actor.PermissionLevel is PermissionLevel.Admin or PermissionLevel.SuperAdmin;
   var officialProviderAdmin=actor?.PermissionLevel==PermissionLevel.Admin
    &&order.Provider is not (PaymentProviderType.BankTransfer or PaymentProviderType.AdminGrant);
   // An Admin may act only on BankTransfer or AdminGrant orders. This check runs before the
   // own-order cancel check, so it also applies when an Admin cancels their own order on
   // other providers.
   if(officialProviderAdmin)throw new ForbiddenException("Only SuperAdmin may verify this payment provider.");
   // The owner may only cancel, and the status string must match "Cancelled" exactly.
   var cancelOwnOrder=actor is not null&&actor.Status==UserStatus.Active&&order.UserId==actorId
    &&request.Status==PaymentOrderStatus.Cancelled.ToString();
   if(!admin&&!cancelOwnOrder)throw new ForbiddenException("Admin permission required for payment verification.");
   // IsDefined rejects numeric strings such as "99" that TryParse accepts; Pending is never a
   // target. A null Evidence passes the length check.
   if(!Enum.TryParse<PaymentOrderStatus>(request.Status,out var status)||!Enum.IsDefined(status)||status==PaymentOrderStatus.Pending
    ||string.IsNullOrWhiteSpace(request.Reason)||request.Reason.Length>1000||request.Evidence?.Length>1000)
    throw new ValidationException("A valid status and reason are required.");
   // Repeating the current status returns without an audit entry; for Confirmed, the evidence must
   // equal the stored ProviderReference.
   if(order.Status==status)
   {
    if(order.ProviderReference!=request.Evidence&&status==PaymentOrderStatus.Confirmed)
     throw new ConflictException("Payment evidence differs.");
    return Result(order);
   }
   if((status==PaymentOrderStatus.Confirmed||status==PaymentOrderStatus.Refunded)&&string.IsNullOrWhiteSpace(request.Evidence))
    throw new ValidationException("Verified receipt/refund evidence is required.");
   // Only moves out of Pending, or from Confirmed to Refunded, are allowed.
   if(order.Status!=PaymentOrderStatus.Pending&&
      !(order.Status==PaymentOrderStatus.Confirmed&&status==PaymentOrderStatus.Refunded))
    throw new ConflictException("Invalid payment state transition.");
   // Subscription orders cannot be refunded through this method.
   if(status==PaymentOrderStatus.Refunded&&(order.BusinessType!=PaymentBusinessType.Donation||order.Status!=PaymentOrderStatus.Confirmed))
    throw new ValidationException("Only a confirmed donation can be refunded here.");
   // The status before the change is kept for the audit entry.
   var before=order.Status;var now=clock.UtcNow.ToUniversalTime();
   if(status==PaymentOrderStatus.Confirmed)
   {
    order.Confirm(request.Evidence,now);
    // The ledger type follows the provider, with every provider but Alipay and PayPal mapped to
    // BankTransfer. The key uses the order Id in "N" format, 32 hex digits with no hyphens.
    if(order.BusinessType==PaymentBusinessType.Subscription)
     await subscriptions.ApplyExtensionAsync(actorId,order.UserId,order.Months,
      order.Provider switch{PaymentProviderType.Alipay=>SubscriptionLedgerType.AlipayPayment,
       PaymentProviderType.PayPal=>SubscriptionLedgerType.PayPalPayment,
       _=>SubscriptionLedgerType.BankTransfer},$"payment:{order.Id:N}",request.Reason,order.Id,null,token);
   }
   else order.SetStatus(status,now);
   // The audit entry stores the old status and the new status with its evidence.
   data.Add(new AdminAuditLog(actorId,"PaymentVerified","PaymentOrder",order.Id.ToString(),before.ToString(),
    $"{status}; evidence={request.Evidence}",request.Reason,now));
   // One save commits the status change, any subscription extension work done on this session, and
   // the audit log together.
   await data.SaveChangesAsync(token);return Result(order);
  },ct);
 /// <summary>
 /// Response for subscription orders and admin actions, including Months.
 /// </summary>
 static PaymentOrderResponse Result(PaymentOrder order)=>new(order.Id,order.BusinessType.ToString(),
  order.Status.ToString(),order.Amount,order.Currency,order.Months);
 /// <summary>
 /// Donation view, with the consented terms version and time.
 /// </summary>
 private static DonationResponse ToResponse(PaymentOrder order)=>new(order.Id,
  order.Currency,order.Amount,order.Status.ToString(),order.TermsVersion,order.ConsentAtUtc);
}
