/*
 * Maps the review, feedback, overview, settings and entitlement endpoints onto the minimal-API
 * app. Each handler is a thin lambda: it takes its service from dependency injection and the
 * caller's id from context.UserId(), then hands them on, together with route values, the bound
 * request body and the request's cancellation token. Only the attachment route does work of its
 * own, pulling an uploaded image out of the form before it calls the feedback service.
 */
using SoldaFen.Application.Services;
using SoldaFen.Contracts;

namespace SoldaFen.Api.Routes;

public static class CommunityRoutes
{
    public static void MapCommunityRoutes(this WebApplication app)
    {
        app.MapGet("api/reviews/applications/{id:guid}/public", (Guid id, ReviewService reviews, CancellationToken ct) => reviews.GetPublicReviewsAsync(id, ct));
        app.MapGet("api/reviews/mine", (HttpContext context, ReviewService reviews, CancellationToken ct) => reviews.GetMineAsync(context.UserId(), ct));
        // The score is written with PUT under the application's id, so each call goes to
        // UpsertAsync rather than to a separate create route.
        app.MapPut("api/reviews/applications/{id:guid}/score", (Guid id, UpsertReviewRequest request, HttpContext context, ReviewService reviews, CancellationToken ct) =>
            reviews.UpsertAsync(context.UserId(), id, request, ct));
        app.MapPost("api/feedback", (SubmitFeedbackRequest request, HttpContext context, FeedbackService feedback, CancellationToken ct) => feedback.SubmitAsync(context.UserId(), request, ct));
        app.MapGet("api/feedback/mine", (HttpContext context, FeedbackService feedback, CancellationToken ct) => feedback.GetMineAsync(context.UserId(), ct));
        app.MapPost("api/feedback/{id:guid}/attachments", async (Guid id, HttpContext context, FeedbackService feedback, CancellationToken ct) =>
        {
            var userId = context.UserId();
            // The upload has to arrive in the form field named "image", and its content type and
            // length go on to the service alongside the stream.
            var image = await context.Request.FormFileAsync("image");
            // await using keeps the upload stream open until AddAttachmentAsync has finished and
            // disposes of it afterwards.
            await using var stream = image.OpenReadStream();
            return await feedback.AddAttachmentAsync(userId, id, stream, image.ContentType, image.Length, ct);
        });
        app.MapGet("api/overview", (OverviewService overview, CancellationToken ct) => overview.GetPublicAsync(ct));
        app.MapGet("api/settings", (CatalogService catalog, CancellationToken ct) => catalog.GetSettingsAsync(ct));
        // Platform mode is read without any user id, while the entitlement route below passes the
        // caller's id to EntitlementService.Get.
        app.MapGet("api/platform-mode", (EntitlementService entitlements) => entitlements.GetMode());
        app.MapGet("api/entitlement", (HttpContext context, EntitlementService entitlements) => entitlements.Get(context.UserId()));
    }
}
