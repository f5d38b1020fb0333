/*
 * Maps the donation, subscription, manual-payment and "starlight" endpoints, from user-facing
 * routes to admin and superadmin ones. Handlers take the caller's id from context.UserId() and
 * delegate to the payment services. The environment's Development flag is read once, when the
 * routes are mapped, and is passed into the starlight calls that accept it. The QR routes serve
 * and accept raw image bytes rather than JSON.
 */
using SoldaFen.Application.Services;
using SoldaFen.Contracts;

namespace SoldaFen.Api.Routes;

public static class PaymentRoutes
{
    public static void MapPaymentRoutes(this WebApplication app)
    {
        // Captured once at startup; every starlight call that takes this flag sees the same value
        // for the lifetime of the app.
        var development = app.Environment.IsDevelopment();
        app.MapGet("api/payment-page", (PaymentPageService page) => page.Get());
        app.MapPost("api/payments/donations", (DonationCreateRequest request, HttpContext context, DonationService donations, CancellationToken ct) => donations.CreateAsync(context.UserId(), request, ct));
        app.MapGet("api/payments/donations/mine", (HttpContext context, StarlightService starlight, DonationService donations) =>
        {
            var userId = context.UserId();
            // The visibility check runs before any history is read, so GetMine is reached only if
            // RequireDonationHistoryVisible returns without throwing.
            starlight.RequireDonationHistoryVisible();
            return donations.GetMine(userId);
        });
        app.MapPost("api/payments/subscriptions", (SubscriptionOrderRequest request, HttpContext context, DonationService donations, CancellationToken ct) =>
            donations.CreateSubscriptionOrderAsync(context.UserId(), request, ct));
        // Paging comes from the optional query values, defaulting to skip 0 and take 50, so a bare
        // request returns the first 50 payments.
        app.MapGet("api/admin/payments", (int? skip, int? take, HttpContext context, AdminWorkspaceService admin, CancellationToken ct) => admin.GetPaymentsAsync(context.UserId(), skip ?? 0, take ?? 50, ct));
        app.MapPut("api/admin/payments/{id:guid}/verification", (Guid id, DonationActionRequest request, HttpContext context, DonationService donations, CancellationToken ct) =>
            donations.ActAsync(context.UserId(), id, request, ct));
        app.MapPost("api/admin/payments/bank-transfer/confirm", (BankTransferConfirmRequest request, HttpContext context, ManualPaymentService payments, CancellationToken ct) =>
            payments.ConfirmBankTransferAsync(context.UserId(), request, ct));
        app.MapPost("api/admin/subscriptions/grant", (ExtendSubscriptionRequest request, HttpContext context, SubscriptionService subscriptions, CancellationToken ct) =>
            subscriptions.GrantAsync(context.UserId(), request, ct));
        app.MapGet("api/admin/subscriptions/{userId:guid}/ledger", (Guid userId, SubscriptionService subscriptions, CancellationToken ct) => subscriptions.GetHistoryAsync(userId, ct));

        app.MapGet("api/starlight/panel", (StarlightService starlight) => starlight.GetPanel());
        app.MapGet("api/starlight/channels", (StarlightService starlight) => starlight.GetChannels(development));
        app.MapGet("api/starlight/qr/{channel}/{version:guid}", async (string channel, Guid version, StarlightService starlight, CancellationToken ct) =>
            Results.Stream(await starlight.OpenQrAsync(channel, version, ct), "image/png"));
        app.MapGet("api/superadmin/starlight", (HttpContext context, StarlightService starlight) => starlight.GetAdmin(context.UserId(), development));
        app.MapPut("api/superadmin/starlight", (StarlightSettingsRequest request, HttpContext context, StarlightService starlight, CancellationToken ct) =>
            starlight.SaveAsync(context.UserId(), request, development, ct));
        // The revision is a simple non-route parameter and so binds from the query string. The raw
        // request body is streamed straight to the service, with a length of -1 when no
        // Content-Length header is sent and an empty string when there is no Content-Type.
        app.MapPost("api/superadmin/starlight/qr/{channel}", (string channel, long revision, HttpContext context, StarlightService starlight, CancellationToken ct) =>
            starlight.UploadAsync(context.UserId(), channel, revision, context.Request.Body, context.Request.ContentLength ?? -1, context.Request.ContentType ?? "", development, ct));
        app.MapGet("api/admin/starlight/donation-history", (HttpContext context, StarlightService starlight) => starlight.GetDonationHistorySettings(context.UserId()));
        app.MapPut("api/admin/starlight/donation-history", (DonationHistorySettings request, HttpContext context, StarlightService starlight, CancellationToken ct) =>
            starlight.SaveDonationHistorySettingsAsync(context.UserId(), request, ct));
    }
}
