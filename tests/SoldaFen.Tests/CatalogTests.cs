/*
 * Covers the catalog end to end over HTTP: building categories, applications and releases as the
 * owner, uploading media, packages and showcase pages, publishing, and then listing, downloading
 * and launching as an ordinary user. Software() is the shared setup. It registers a release whose
 * size and SHA are fixed in advance, and later package uploads must match them. One class uses the
 * shared server, while LargePackageTests runs behind Kestrel so that a package larger than the
 * default request body limit can pass through.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using SoldaFen.Application.Services;
using SoldaFen.Contracts;

namespace SoldaFen.Tests;

public class CatalogTests(SoldaFenServer server) : IClassFixture<SoldaFenServer>
{
    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put;

    /// <summary>
    /// Builds a multipart form with a single file part under the given field name, setting its
    /// content type only when one is passed.
    /// </summary>
    internal static MultipartFormDataContent Form(string field, byte[] bytes, string fileName, string? mediaType = null)
    {
        var content = new ByteArrayContent(bytes);
        if (mediaType is not null) content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
        return new MultipartFormDataContent { { content, field, fileName } };
    }

    /// <summary>A published software item in a new category, with a draft release for the package.</summary>
    internal static async Task<(ApplicationResponse App, ReleaseResponse Release, byte[] Package)> Software(SoldaFenServer server, string owner, byte[]? package = null, string? sha = null)
    {
        var category = await server.Send<CategoryResponse>(Post, "api/admin/catalog/categories", new CategoryRequest(server.Unique("Tools"), null, 0), owner);
        var key = server.Unique("app").ToLowerInvariant();
        // The last argument 2 marks the item as published; the draft test puts it back to 1 to
        // hide the item.
        var app = await server.Send<ApplicationResponse>(Post, "api/admin/catalog/applications", new ApplicationRequest(key, "Demo " + key, "short", "long", category.Id, true, 2), owner);
        package ??= RulesTests.Zip(("demo.exe", "MZ demo"));
        // Unless a SHA is passed in, it is computed from the package, and the release records that
        // SHA and the package length before any upload happens.
        sha ??= PackageHandoffArchive.Sha(package);
        var release = await server.Send<ReleaseResponse>(Post, $"api/admin/catalog/applications/{app.Id}/releases",
            new ReleaseRequest("1.0.0", 1, 1, "demo.exe", $"releases/{key}/1/1.0.0/{sha}.zip", package.Length, sha, "1.0.0", "first"), owner);
        return (app, release, package);
    }

    [Fact]
    public async Task From_an_admin_upload_to_a_users_download_and_launch()
    {
        var owner = await server.OwnerToken();
        var (app, release, package) = await Software(server, owner);
        var withIcon = await server.Send<ApplicationResponse>(Post, $"api/admin/catalog/applications/{app.Id}/media/icon", token: owner,
            content: Form("image", RulesTests.Png(64, 64), "icon.png", "image/png"));
        await server.Send<ReleaseResponse>(Post, $"api/admin/catalog/releases/{release.Id}/package", token: owner, content: Form("package", package, "demo.zip"));
        // Publishing succeeds only once the package is uploaded, and the release then reports
        // status 2.
        Assert.Equal(2, (await server.Send<ReleaseResponse>(Post, $"api/admin/catalog/releases/{release.Id}/publish", token: owner)).Status);

        var user = (await server.Register(server.Unique("player"))).Auth.AccessToken;
        var listed = (await server.Send<List<ApplicationResponse>>(Get, "api/catalog/applications?audience=client", token: user)).Single(x => x.Id == app.Id);
        Assert.True(listed.IsDownloadAvailable);
        Assert.Equal(RulesTests.Png(64, 64), await (await server.Call(Get, withIcon.IconUrl!)).Content.ReadAsByteArrayAsync());
        var manifest = await server.Send<ReleaseManifestResponse>(Get, $"api/catalog/applications/{app.Id}/manifest", token: user);
        Assert.Equal(app.AppKey, manifest.AppId);
        Assert.True(manifest.IsAvailable);
        var download = await server.Call(Get, $"api/releases/{manifest.ReleaseId}/download", token: user);
        // The downloaded bytes hash to the SHA256 given in the manifest.
        Assert.Equal(manifest.Sha256, PackageHandoffArchive.Sha(await download.Content.ReadAsByteArrayAsync()));
        var ticket = await server.Send<LaunchTicketResponse>(Post, "api/launch-tickets", new LaunchTicketRequest(app.AppKey), user);
        // The launch ticket is 32 characters long.
        Assert.Equal(32, ticket.Ticket.Length);
        Assert.True(ticket.ExpiresAtUtc > DateTimeOffset.UtcNow);
    }

    [Fact]
    public async Task Drafts_stay_hidden_and_publishing_needs_the_matching_package()
    {
        var owner = await server.OwnerToken();
        // Sixty 'a' characters make a SHA that the real package cannot match.
        var (app, release, package) = await Software(server, owner, sha: new string('a', 64));
        // Status 1 removes the item from the client listing, though the admin listing still
        // includes it.
        await server.Send<ApplicationResponse>(Put, $"api/admin/catalog/applications/{app.Id}",
            new ApplicationRequest(app.AppKey, app.Name, "short", "long", app.CategoryId, true, 1), owner);
        Assert.DoesNotContain(await server.Send<List<ApplicationResponse>>(Get, "api/catalog/applications?audience=client"), x => x.Id == app.Id);
        Assert.Contains(await server.Send<List<ApplicationResponse>>(Get, "api/admin/catalog/applications", token: owner), x => x.Id == app.Id);

        // Publishing before any package upload is a conflict.
        Assert.Equal((HttpStatusCode.Conflict, "Release package is missing."), await server.Fail(Post, $"api/admin/catalog/releases/{release.Id}/publish", token: owner));
        // A package whose hash differs from the recorded SHA is refused with 400, and the release
        // still cannot be published.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Fail(Post, $"api/admin/catalog/releases/{release.Id}/package", token: owner, content: Form("package", package, "demo.zip"))).Status);
        Assert.Equal(HttpStatusCode.Conflict, (await server.Fail(Post, $"api/admin/catalog/releases/{release.Id}/publish", token: owner)).Status);
    }

    [Fact]
    public async Task Images_of_the_wrong_type_or_size_and_pages_without_index_are_refused()
    {
        var owner = await server.OwnerToken();
        var (app, _, _) = await Software(server, owner);
        // Each upload here is refused: an icon sent as GIF, a 9000 by 10 cover and a 6 MiB
        // screenshot of zero bytes, which comes to 6,291,456 bytes.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Fail(Post, $"api/admin/catalog/applications/{app.Id}/media/icon", token: owner,
            content: Form("image", RulesTests.Png(64, 64), "icon.gif", "image/gif"))).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Fail(Post, $"api/admin/catalog/applications/{app.Id}/media/cover", token: owner,
            content: Form("image", RulesTests.Png(9000, 10), "cover.png", "image/png"))).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Fail(Post, $"api/admin/catalog/applications/{app.Id}/media/screenshot", token: owner,
            content: Form("image", new byte[6 * 1024 * 1024], "shot.png", "image/png"))).Status);

        // ContentType 1 makes the category and the application web pages rather than software.
        var category = await server.Send<CategoryResponse>(Post, "api/admin/catalog/categories", new CategoryRequest(server.Unique("Pages"), null, 0) { ContentType = 1 }, owner);
        var page = await server.Send<ApplicationResponse>(Post, "api/admin/catalog/applications",
            new ApplicationRequest(server.Unique("page").ToLowerInvariant(), "Page", "s", "d", category.Id, true, 1) { ContentType = 1 }, owner);
        // A page zip is accepted only when index.html sits at its root.
        Assert.Equal((HttpStatusCode.BadRequest, "The web page package needs index.html at its root."), await server.Fail(Post, $"api/admin/catalog/applications/{page.Id}/showcase",
            token: owner, content: Form("page", RulesTests.Zip(("home.html", "<p>x</p>")), "site.zip")));
        var uploaded = await server.Send<ApplicationResponse>(Post, $"api/admin/catalog/applications/{page.Id}/showcase", token: owner,
            content: Form("page", RulesTests.Zip(("index.html", "<p>x</p>")), "site.zip"));
        Assert.True(uploaded.HasShowcasePage);
        // Status 2 is set before the showcase is fetched without a token below.
        await server.Send<ApplicationResponse>(Put, $"api/admin/catalog/applications/{page.Id}",
            new ApplicationRequest(page.AppKey, "Page", "s", "d", category.Id, true, 2) { ContentType = 1 }, owner);
        // The showcase served back is the uploaded zip, with index.html as its one file.
        var files = ShowcasePackage.Read(await (await server.Call(Get, $"api/catalog/applications/{page.Id}/showcase")).Content.ReadAsByteArrayAsync());
        Assert.Equal(["index.html"], files.Keys);
    }

    [Fact]
    public async Task Download_is_refused_in_subscription_mode_without_a_subscription()
    {
        var owner = await server.OwnerToken();
        var (app, release, package) = await Software(server, owner);
        await server.Send<ReleaseResponse>(Post, $"api/admin/catalog/releases/{release.Id}/package", token: owner, content: Form("package", package, "demo.zip"));
        await server.Send<ReleaseResponse>(Post, $"api/admin/catalog/releases/{release.Id}/publish", token: owner);
        var name = server.Unique("lapsed");
        var registered = await server.Register(name);
        // The user is granted one month of subscription.
        await server.Send<SubscriptionResponse>(Post, "api/admin/subscriptions/grant", new ExtendSubscriptionRequest(registered.Auth.UserId!.Value, 1, Guid.NewGuid().ToString(), "test"), owner);
        var mode = await server.Send<PlatformModeResponse>(Get, "api/platform-mode");
        // Switches the platform to subscription mode, passing the current mode version.
        await server.Send<PlatformModeResponse>(Put, "api/superadmin/platform-mode", new ChangePlatformModeRequest(false, mode.Version, true, "test"), owner);
        try
        {
            var user = registered.Auth.AccessToken;
            Assert.Equal(HttpStatusCode.OK, (await server.Call(Get, $"api/releases/{release.Id}/download", token: user)).StatusCode);
            // Seventy days later the one-month grant has run out; a new login is taken before the
            // download is tried again.
            server.Clock.Offset += TimeSpan.FromDays(70);
            user = (await server.Send<AuthResponse>(Post, "api/auth/login", new LoginRequest(name, "Str0ng-Pass!"))).AccessToken;
            Assert.Equal((HttpStatusCode.Forbidden, "An active subscription is required to use this software."), await server.Fail(Get, $"api/releases/{release.Id}/download", token: user));
            Assert.Equal(HttpStatusCode.Forbidden, (await server.Fail(Post, "api/launch-tickets", new LaunchTicketRequest(app.AppKey), user)).Status);
        }
        finally
        {
            // In the finally block the owner signs in again and the current mode version is read
            // before the mode is restored, since the clock has moved on 70 days.
            owner = await server.OwnerToken();
            mode = await server.Send<PlatformModeResponse>(Get, "api/platform-mode");
            await server.Send<PlatformModeResponse>(Put, "api/superadmin/platform-mode", new ChangePlatformModeRequest(true, mode.Version, true, "test"), owner);
        }
    }
}

/// <summary>The server behind Kestrel, whose request body limits a test server does not apply.</summary>
public sealed class KestrelServer : SoldaFenServer
{
    public KestrelServer() => UseKestrel(0);
}

public class LargePackageTests(KestrelServer server) : IClassFixture<KestrelServer>
{
    [Fact]
    public async Task A_package_past_the_default_request_limit_uploads_and_downloads_whole()
    {
        var owner = await server.OwnerToken();
        // 31,000,000 random bytes stored without compression keep the zip above Kestrel's default
        // request body limit of 30,000,000 bytes.
        var content = new byte[31_000_000];
        Random.Shared.NextBytes(content);
        using var buffer = new MemoryStream();
        // The archive is disposed, so its entries are written, before ToArray runs; leaveOpen set
        // to true keeps the buffer readable after that.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        using (var entry = zip.CreateEntry("demo.exe", CompressionLevel.NoCompression).Open())
            entry.Write(content);
        var (_, release, package) = await CatalogTests.Software(server, owner, buffer.ToArray());
        await server.Send<ReleaseResponse>(HttpMethod.Post, $"api/admin/catalog/releases/{release.Id}/package", token: owner, content: CatalogTests.Form("package", package, "demo.zip"));
        await server.Send<ReleaseResponse>(HttpMethod.Post, $"api/admin/catalog/releases/{release.Id}/publish", token: owner);
        var download = await server.Call(HttpMethod.Get, $"api/releases/{release.Id}/download", token: owner);
        // The hash is checked against the release's SHA, which Software computed from the whole
        // package before the upload.
        Assert.Equal(release.Sha256, PackageHandoffArchive.Sha(await download.Content.ReadAsByteArrayAsync()));
    }
}
