/*
 * Maps the catalog: anonymous reads of categories, applications, images and showcase archives; a
 * manifest for any session; package downloads and launch tickets for accounts; and admin routes
 * that edit categories, applications, media, showcases and releases. Public reads pass true to the
 * catalog service and admin reads pass false. Uploads arrive as multipart fields read through
 * FormFileAsync, whose missing-field error becomes a 400, and each upload stream is disposed once
 * the service call returns. Release status changes go through one service method that takes the
 * target status as an argument.
 */
using Microsoft.AspNetCore.Mvc;
using SoldaFen.Application.Services;
using SoldaFen.Contracts;
using SoldaFen.Domain.Enums;

namespace SoldaFen.Api.Routes;

public static class CatalogRoutes
{
    public static void MapCatalogRoutes(this WebApplication app)
    {
        // audience becomes a flag that is true only for the exact value client; any other value,
        // or none, gives false.
        app.MapGet("api/catalog/categories", (string? audience, CatalogService catalog, CancellationToken ct) => catalog.GetTreeAsync(true, ct, audience == "client"));
        app.MapGet("api/catalog/applications", (string? audience, CatalogService catalog, CancellationToken ct) => catalog.GetApplicationsAsync(true, ct, audience == "client"));
        app.MapGet("api/catalog/applications/{id:guid}/media/{kind}", async (Guid id, string kind, CatalogMediaService media, CancellationToken ct) =>
        {
            // Other kinds get a 404 here, in the same title and status shape that ErrorMiddleware
            // writes, before the media service is called.
            if (kind is not ("icon" or "cover")) return Results.NotFound(new { title = "Catalog image not found.", status = 404 });
            var (stream, type) = await media.OpenAsync(id, kind, null, ct);
            return Results.Stream(stream, type);
        });
        // The int constraint means a non-numeric index does not match this route.
        app.MapGet("api/catalog/applications/{id:guid}/media/screenshots/{index:int}", async (Guid id, int index, CatalogMediaService media, CancellationToken ct) =>
        {
            var (stream, type) = await media.OpenAsync(id, "screenshot", index, ct);
            return Results.Stream(stream, type);
        });
        // The public showcase passes no caller id; the admin route below passes the caller's.
        app.MapGet("api/catalog/applications/{id:guid}/showcase", async (Guid id, ShowcaseService showcase, CancellationToken ct) =>
            Results.Stream(await showcase.OpenAsync(id, null, ct), "application/zip"));
        app.MapGet("api/catalog/applications/{id:guid}/manifest", (Guid id, HttpContext context, ReleaseDistributionService releases, CancellationToken ct) =>
        {
            // Session() makes the manifest need a valid token, but a guest token is enough.
            context.Session();
            return releases.GetManifestAsync(id, ct);
        });
        app.MapGet("api/releases/{id:guid}/download", async (Guid id, HttpContext context, ReleaseDistributionService releases, CancellationToken ct) =>
        {
            // UserId() refuses guests with 403, so downloads need an account; the stream is sent
            // as a zip attachment under the package's file name.
            var download = await releases.OpenPackageAsync(context.UserId(), id, ct);
            return Results.Stream(download.Content, "application/zip", download.FileName);
        });
        app.MapPost("api/launch-tickets", (LaunchTicketRequest request, HttpContext context, ReleaseDistributionService releases, CancellationToken ct) =>
            releases.CreateLaunchTicketAsync(context.UserId(), request, ct));

        // Admin catalog reads pass false and no caller id; the role check in CallerMiddleware
        // gates them.
        app.MapGet("api/admin/catalog/categories", (CatalogService catalog, CancellationToken ct) => catalog.GetTreeAsync(false, ct));
        app.MapPost("api/admin/catalog/categories", (CategoryRequest request, HttpContext context, CatalogService catalog, CancellationToken ct) => catalog.CreateCategoryAsync(request, ct, context.UserId()));
        app.MapPut("api/admin/catalog/categories/{id:guid}", (Guid id, CategoryRequest request, HttpContext context, CatalogService catalog, CancellationToken ct) => catalog.UpdateCategoryAsync(id, request, ct, context.UserId()));
        app.MapGet("api/admin/catalog/applications", (CatalogService catalog, CancellationToken ct) => catalog.GetApplicationsAsync(false, ct));
        app.MapPost("api/admin/catalog/applications", (ApplicationRequest request, HttpContext context, CatalogService catalog, CancellationToken ct) => catalog.CreateApplicationAsync(request, ct, context.UserId()));
        app.MapPut("api/admin/catalog/applications/{id:guid}", (Guid id, ApplicationRequest request, HttpContext context, CatalogService catalog, CancellationToken ct) => catalog.UpdateApplicationAsync(id, request, ct, context.UserId()));
        // DELETE disables the application through DisableApplicationAsync and answers 204.
        app.MapDelete("api/admin/catalog/applications/{id:guid}", async (Guid id, HttpContext context, CatalogService catalog, CancellationToken ct) =>
        {
            await catalog.DisableApplicationAsync(id, ct, context.UserId());
            return Results.NoContent();
        });
        app.MapPost("api/admin/catalog/applications/{id:guid}/media/{kind}", async (Guid id, string kind, HttpContext context, CatalogMediaService media, CancellationToken ct) =>
        {
            // ContentType and Length come from the uploaded form part and go to the service along
            // with the stream.
            var image = await context.Request.FormFileAsync("image");
            await using var stream = image.OpenReadStream();
            return await media.UploadAsync(context.UserId(), id, kind, stream, image.ContentType, image.Length, ct);
        });
        // index comes from the query string and stays null when absent; unlike the public route,
        // kind is not filtered here.
        app.MapGet("api/admin/catalog/applications/{id:guid}/media/{kind}", async (Guid id, string kind, int? index, CatalogMediaService media, CancellationToken ct) =>
        {
            var (stream, type) = await media.OpenForAdminAsync(id, kind, index, ct);
            return Results.Stream(stream, type);
        });
        app.MapDelete("api/admin/catalog/applications/{id:guid}/media/screenshots/{index:int}", (Guid id, int index, HttpContext context, CatalogMediaService media, CancellationToken ct) =>
            media.DeleteScreenshotAsync(context.UserId(), id, index, ct));
        app.MapPost("api/admin/catalog/applications/{id:guid}/showcase", async (Guid id, HttpContext context, ShowcaseService showcase, CancellationToken ct) =>
        {
            // The showcase page is read from the field named page and keeps its uploaded file
            // name.
            var page = await context.Request.FormFileAsync("page");
            await using var stream = page.OpenReadStream();
            return await showcase.UploadAsync(context.UserId(), id, stream, page.FileName, ct);
        });
        app.MapGet("api/admin/catalog/applications/{id:guid}/showcase", async (Guid id, HttpContext context, ShowcaseService showcase, CancellationToken ct) =>
            Results.Stream(await showcase.OpenAsync(id, context.UserId(), ct), "application/zip"));
        // The request carries no application id, only the ShowShowcaseItems flag.
        app.MapPut("api/admin/catalog/showcase-visibility", (ShowcaseVisibilityRequest request, HttpContext context, ShowcaseService showcase, CancellationToken ct) =>
            showcase.SetVisibilityAsync(context.UserId(), request.ShowShowcaseItems, ct));
        app.MapGet("api/admin/catalog/applications/{id:guid}/releases", (Guid id, CatalogService catalog, CancellationToken ct) => catalog.GetReleasesAsync(id, ct));
        app.MapPost("api/admin/catalog/applications/{id:guid}/releases", (Guid id, ReleaseRequest request, HttpContext context, CatalogService catalog, CancellationToken ct) => catalog.CreateReleaseAsync(id, request, ct, context.UserId()));
        app.MapPut("api/admin/catalog/releases/{id:guid}", (Guid id, ReleaseRequest request, HttpContext context, CatalogService catalog, CancellationToken ct) => catalog.UpdateReleaseAsync(id, request, ct, context.UserId()));
        // A release package may reach the 2 GiB that the release rules accept, past the server's default body limits.
        app.MapPost("api/admin/catalog/releases/{id:guid}/package", async (Guid id, HttpContext context, ReleaseDistributionService releases, CancellationToken ct) =>
        {
            // The field is named package, and its stream goes straight to StorePackageAsync.
            var package = await context.Request.FormFileAsync("package");
            await using var stream = package.OpenReadStream();
            return await releases.StorePackageAsync(context.UserId(), id, stream, ct);
        }).WithMetadata(new RequestSizeLimitAttribute(CatalogService.MaxPackageSize + 65536), new RequestFormLimitsAttribute { MultipartBodyLengthLimit = CatalogService.MaxPackageSize });
        app.MapPost("api/admin/catalog/releases/{id:guid}/publish", (Guid id, HttpContext context, ReleasePublishingService publishing, CancellationToken ct) => publishing.PublishAsync(context.UserId(), id, ct));
        // Disable and rollback share ChangeReleaseStatusAsync and differ only in the target
        // status.
        app.MapPost("api/admin/catalog/releases/{id:guid}/disable", (Guid id, HttpContext context, CatalogService catalog, CancellationToken ct) => catalog.ChangeReleaseStatusAsync(context.UserId(), id, ReleaseStatus.Disabled, ct));
        app.MapPost("api/admin/catalog/releases/{id:guid}/rollback", (Guid id, HttpContext context, CatalogService catalog, CancellationToken ct) => catalog.ChangeReleaseStatusAsync(context.UserId(), id, ReleaseStatus.RolledBack, ct));
    }
}
