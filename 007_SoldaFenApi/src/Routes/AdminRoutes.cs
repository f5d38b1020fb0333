/*
 * Maps the admin and owner endpoints onto the workspace, overview, catalog-settings, guest-access,
 * entitlement, feedback and review services. CallerMiddleware has already checked the role for
 * every api/admin/ and api/superadmin/ path. While console verification is on, it has also checked
 * the device code for every non-GET one, so the handlers mostly just pass along the caller's id
 * from context.UserId(). List routes default to skip 0 and take 50 when the query omits them.
 */
using SoldaFen.Application.Services;
using SoldaFen.Contracts;

namespace SoldaFen.Api.Routes;

public static class AdminRoutes
{
    public static void MapAdminRoutes(this WebApplication app)
    {
        app.MapGet("api/admin/dashboard", (HttpContext context, AdminWorkspaceService admin, CancellationToken ct) => admin.GetDashboardAsync(context.UserId(), ct));
        // search is optional and is handed to the service as its last argument, after the
        // cancellation token.
        app.MapGet("api/admin/users", (int? skip, int? take, string? search, HttpContext context, AdminWorkspaceService admin, CancellationToken ct) =>
            admin.GetUsersAsync(context.UserId(), skip ?? 0, take ?? 50, ct, search));
        app.MapPut("api/admin/users/{id:guid}/status", (Guid id, SetUserStatusRequest request, HttpContext context, AdminWorkspaceService admin, CancellationToken ct) =>
            admin.SetUserStatusAsync(context.UserId(), id, request, ct));
        // The owner-only permission change awaits the service and answers 204 with no body.
        app.MapPut("api/superadmin/users/{id:guid}/permission", async (Guid id, ChangePermissionRequest request, HttpContext context, AdminWorkspaceService admin, CancellationToken ct) =>
        {
            await admin.ChangePermissionAsync(context.UserId(), id, request, ct);
            return Results.NoContent();
        });
        app.MapGet("api/admin/audit", (int? skip, int? take, HttpContext context, AdminWorkspaceService admin, CancellationToken ct) => admin.GetAuditAsync(context.UserId(), skip ?? 0, take ?? 50, ct));
        app.MapGet("api/admin/overview", (HttpContext context, OverviewService overview, CancellationToken ct) => overview.GetAdminAsync(context.UserId(), ct));
        app.MapPut("api/admin/overview", (UpdateOverviewRequest request, HttpContext context, OverviewService overview, CancellationToken ct) => overview.UpdateDescriptionAsync(context.UserId(), request, ct));
        // Creating and editing news share SaveNewsAsync: POST passes a null id, PUT the id from
        // the route.
        app.MapPost("api/admin/news", (SaveNewsRequest request, HttpContext context, OverviewService overview, CancellationToken ct) => overview.SaveNewsAsync(context.UserId(), null, request, ct));
        app.MapPut("api/admin/news/{id:guid}", (Guid id, SaveNewsRequest request, HttpContext context, OverviewService overview, CancellationToken ct) => overview.SaveNewsAsync(context.UserId(), id, request, ct));
        // Passes no caller id, so the role check in CallerMiddleware is the only gate on this
        // read.
        app.MapGet("api/admin/settings", (CatalogService catalog, CancellationToken ct) => catalog.GetSettingsAsync(ct));
        // Settings are read under api/admin/ but written only under api/superadmin/, so Admins can
        // view them but only the owner can change them.
        app.MapPut("api/superadmin/settings", (UpdateSystemSettingsRequest request, HttpContext context, AdminWorkspaceService admin, CancellationToken ct) => admin.UpdateSettingsAsync(context.UserId(), request, ct));
        // GetStatus is called synchronously and takes no cancellation token.
        app.MapGet("api/admin/guest-access", (HttpContext context, GuestAccessService guests) => guests.GetStatus(context.UserId()));
        app.MapPut("api/superadmin/guest-access", (UpdateGuestAccessRequest request, HttpContext context, GuestAccessService guests, CancellationToken ct) => guests.UpdateAsync(context.UserId(), request, ct));
        app.MapPut("api/superadmin/platform-mode", (ChangePlatformModeRequest request, HttpContext context, EntitlementService entitlements, CancellationToken ct) => entitlements.ChangeModeAsync(context.UserId(), request, ct));
        app.MapGet("api/admin/feedback", (int? skip, int? take, HttpContext context, FeedbackService feedback, CancellationToken ct) => feedback.GetAdminListAsync(context.UserId(), skip ?? 0, take ?? 50, ct));
        app.MapPut("api/admin/feedback/{id:guid}/review", (Guid id, ReviewFeedbackRequest request, HttpContext context, FeedbackService feedback, CancellationToken ct) => feedback.ReviewAsync(context.UserId(), id, request, ct));
        app.MapGet("api/admin/reviews", (int? skip, int? take, HttpContext context, ReviewService reviews, CancellationToken ct) => reviews.GetAdminListAsync(context.UserId(), skip ?? 0, take ?? 50, ct));
        // Feedback review and review visibility are per-item PUTs keyed by the route's Guid; a
        // non-Guid id does not match the route.
        app.MapPut("api/admin/reviews/{id:guid}/visibility", (Guid id, SetReviewVisibilityRequest request, HttpContext context, ReviewService reviews, CancellationToken ct) => reviews.SetVisibilityAsync(context.UserId(), id, request, ct));
    }
}
