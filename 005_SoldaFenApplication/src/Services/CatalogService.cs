/*
 * Serves and maintains a software catalog of nested categories, applications (software or showcase
 * projects) and their releases, all read and written through one data session. Public reads filter
 * by visibility, published status, content type and the ShowShowcaseItems setting, then probe the
 * release store to decide whether each item can be downloaded. Each write validates its request,
 * checks references, adds an audit row through Audit, and then saves once, so the entity change
 * and its audit row are persisted together. Release status changes decide which release an
 * application points to as current, and both the listing and CurrentRelease apply the same
 * Published, SoldaFen and HubSubscription filter.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;
using SoldaFen.Contracts;

namespace SoldaFen.Application.Services;
/// <summary>
/// Both stores are optional; without releaseStore no item is ever reported as downloadable, and
/// without showcaseStore publishing a showcase project fails validation.
/// </summary>
public sealed class CatalogService(ISoldaFenDataSession data, IClock clock, IReleasePackageStore? releaseStore = null, IStorageProvider? showcaseStore = null)
{
    /// <summary>The largest release package the release rules accept: 2 GiB.</summary>
    public const long MaxPackageSize = 2147483648L;

    /// <summary>
    /// Builds the nested tree from one flat list, starting from categories whose ParentId is null,
    /// so a category is emitted only if its parent chain reaches a root. With publicOnly, a
    /// category must also have every ancestor visible.
    /// </summary>
    public Task<IReadOnlyList<CategoryResponse>> GetTreeAsync(bool publicOnly, CancellationToken cancellationToken = default, bool client = false)
    {
        // When publicOnly is false, categoryIds stays null, and the null-forgiving use in the
        // filter below is never reached because the || short-circuits first.
        var categoryIds = publicOnly ? GetVisibleCategoryIds(client) : null;
        var all = data.Categories.Where(x => !publicOnly || categoryIds!.Contains(x.Id))
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToList();
        // Recursive local function that scans the whole list at each level, so the cost grows with
        // the square of the category count. Where keeps the SortOrder-then-Name order, so siblings
        // stay sorted.
        IReadOnlyList<CategoryResponse> Children(Guid? parent) => all.Where(x => x.ParentId == parent)
            .Select(x => new CategoryResponse(x.Id, x.ParentId, x.Name, x.SortOrder, x.IsVisible, Children(x.Id)) { ContentType = (int)x.ContentType }).ToList();
        return Task.FromResult(Children(null));
    }
    /// <summary>
    /// The request is validated before the parent chain is walked. With a null category id, the
    /// walk only checks that the parent exists and that the stored chain above it is not already
    /// cyclic.
    /// </summary>
    public async Task<CategoryResponse> CreateCategoryAsync(CategoryRequest request, CancellationToken cancellationToken = default, Guid? operatorId = null)
    {
        ValidateCategoryRequest(request);
        ValidateCategoryParent(null, request.ParentId);
        // Update runs right after construction so the request's IsVisible is applied, since the
        // constructor takes no visibility argument.
        var category = new SoftwareCategory(request.Name, request.ParentId, request.SortOrder);
        category.Update(request.Name, request.ParentId, request.SortOrder, request.IsVisible);
        // A missing ContentType falls back to the enum's zero value.
        category.SetContentType((ContentType)request.ContentType.GetValueOrDefault());
        data.Add(category);
        // Audit runs before the save. If the operator lacks admin rights it throws, and the save
        // below is never reached.
        Audit(operatorId, "CategoryCreated", nameof(SoftwareCategory), category.Id, request);
        await data.SaveChangesAsync(cancellationToken);
        // A new category has no children yet, so the response carries an empty list.
        return new CategoryResponse(category.Id, category.ParentId, category.Name, category.SortOrder, category.IsVisible, []) { ContentType = (int)category.ContentType };
    }
    /// <summary>
    /// Passing the category's own id to the parent check blocks moving it under itself or any of
    /// its descendants.
    /// </summary>
    public async Task<CategoryResponse> UpdateCategoryAsync(Guid id, CategoryRequest request, CancellationToken cancellationToken = default, Guid? operatorId = null)
    {
        ValidateCategoryRequest(request);
        var category = data.Categories.SingleOrDefault(x => x.Id == id) ?? throw new NotFoundException("Category not found.");
        ValidateCategoryParent(id, request.ParentId);
        category.Update(request.Name, request.ParentId, request.SortOrder, request.IsVisible);
        // Unlike create, ContentType changes only when the request supplies one.
        if (request.ContentType is { } contentType) category.SetContentType((ContentType)contentType);
        Audit(operatorId, "CategoryUpdated", nameof(SoftwareCategory), id, request);
        await data.SaveChangesAsync(cancellationToken);
        return new CategoryResponse(category.Id, category.ParentId, category.Name, category.SortOrder, category.IsVisible, []) { ContentType = (int)category.ContentType };
    }
    /// <summary>
    /// Disabling only hides the category and keeps its other fields. Through GetVisibleCategoryIds
    /// this also hides every descendant from public reads.
    /// </summary>
    public async Task DisableCategoryAsync(Guid id, CancellationToken cancellationToken = default, Guid? operatorId = null)
    {
        var c = data.Categories.SingleOrDefault(x => x.Id == id) ?? throw new NotFoundException("Category not found.");
        c.Update(c.Name, c.ParentId, c.SortOrder, false); Audit(operatorId, "CategoryDisabled", nameof(SoftwareCategory), id, new { IsVisible = false });
        await data.SaveChangesAsync(cancellationToken);
    }
    public async Task<IReadOnlyList<ApplicationResponse>> GetApplicationsAsync(bool publicOnly, CancellationToken cancellationToken = default, bool client = false)
    {
        var visibleCategoryIds = publicOnly ? GetVisibleCategoryIds(client) : null;
        // Non-client callers always include showcase items here. Client callers include them
        // unless the setting is explicitly false, and a missing settings row counts as showing
        // them.
        var includeShowcase = !client || data.Settings.SingleOrDefault()?.ShowShowcaseItems != false;
        // Because && binds tighter than ||, the public filter is one group: visible, Published,
        // not showcase for non-clients, showcase allowed by the setting, and a category in the
        // visible set.
        var apps = data.Applications.Where(x => !publicOnly || x.IsVisible && x.Status == SoftwareStatus.Published && (client || x.ContentType != ContentType.Showcase) && (includeShowcase || x.ContentType != ContentType.Showcase) && visibleCategoryIds!.Contains(x.CategoryId)).OrderBy(x => x.Name).ToList();
        // Only the current release of each listed application is loaded below, so one query covers
        // every item.
        var currentIds = apps.Where(x => x.CurrentVersionId is not null).Select(x => x.CurrentVersionId!.Value).ToHashSet();
        // Only current releases that are Published, on the SoldaFen channel and
        // HubSubscription-licensed can make an item downloadable.
        var releases = data.Releases.Where(x => currentIds.Contains(x.Id) && x.Status == ReleaseStatus.Published && x.Channel == ReleaseChannel.SoldaFen && x.LicenseMode == LicenseMode.HubSubscription).ToDictionary(x => x.Id);
        // Existence probes are bounded: every filesystem/object-store stat is capped at 8 in flight per request.
        using var probes = new SemaphoreSlim(8);
        // Each item waits for one of the eight semaphore slots before its store call. Because the
        // releases dictionary holds only qualifying releases, TryGetValue enforces the same rules
        // as CurrentRelease.
        async Task<ApplicationResponse> ProbeAsync(SoftwareApplication app)
        {
            // WaitAsync sits before the try, so Release in finally runs only after a slot was
            // actually acquired.
            await probes.WaitAsync(cancellationToken);
            try
            {
                var available = app.ContentType == ContentType.Software && releaseStore is not null && app.CurrentVersionId is { } id && releases.TryGetValue(id, out var r) && await releaseStore.ExistsAsync(r.PackageObjectKey, cancellationToken);
                return ToResponse(app) with { IsDownloadAvailable = available };
            }
            finally { probes.Release(); }
        }
        // Task.WhenAll returns results in input order, so the list stays sorted by name.
        return await Task.WhenAll(apps.Select(ProbeAsync));
    }
    public async Task<ApplicationResponse> GetApplicationAsync(Guid id, bool publicOnly, CancellationToken cancellationToken = default, bool client = false)
    {
        var app = data.Applications.SingleOrDefault(x => x.Id == id && (!publicOnly || x.IsVisible && x.Status == SoftwareStatus.Published)) ?? throw new NotFoundException("Application not found.");
        // In public mode, non-client callers see only Software items, and showcase items are
        // hidden when the setting is false. Each of these rejections raises the same
        // NotFoundException as a missing id.
        if (publicOnly && ((!client && app.ContentType != ContentType.Software) || (app.ContentType == ContentType.Showcase && data.Settings.SingleOrDefault()?.ShowShowcaseItems == false) ||
            !GetVisibleCategoryIds(client).Contains(app.CategoryId)))
            throw new NotFoundException("Application not found.");
        var release = CurrentRelease(app);
        // Availability is computed even when publicOnly is false. It needs a Software item, a
        // configured store, a qualifying current release, and a package that exists.
        var available = app.ContentType == ContentType.Software && releaseStore is not null && release is not null && await releaseStore.ExistsAsync(release.PackageObjectKey, cancellationToken);
        return ToResponse(app) with { IsDownloadAvailable = available };
    }
    public async Task<ApplicationResponse> CreateApplicationAsync(ApplicationRequest request, CancellationToken cancellationToken = default, Guid? operatorId = null)
    {
        ValidateApplicationRequest(request);
        // The duplicate check compares stored keys against the trimmed, lower-cased request key.
        if (data.Applications.Any(x => x.AppKey == request.AppKey.Trim().ToLowerInvariant())) throw new ConflictException("AppKey already exists.");
        if (!data.Categories.Any(x => x.Id == request.CategoryId)) throw new ValidationException("Category does not exist.");
        var app = new SoftwareApplication(request.AppKey, request.Name, request.CategoryId, clock.UtcNow, (ContentType)request.ContentType.GetValueOrDefault());
        // This runs before Update, so a showcase project that fails the package checks is never
        // added.
        await EnsurePublishableAsync(app, request.Status, cancellationToken);
        app.Update(request.Name, request.ShortDescription, request.Description, request.CategoryId, request.IsVisible, (SoftwareStatus)request.Status, clock.UtcNow);
        data.Add(app); Audit(operatorId, "ApplicationCreated", nameof(SoftwareApplication), app.Id, request);
        await data.SaveChangesAsync(cancellationToken); return ToResponse(app);
    }
    public async Task<ApplicationResponse> UpdateApplicationAsync(Guid id, ApplicationRequest request, CancellationToken cancellationToken = default, Guid? operatorId = null)
    {
        ValidateApplicationRequest(request);
        var app = data.Applications.SingleOrDefault(x => x.Id == id) ?? throw new NotFoundException("Application not found.");
        // A request may omit ContentType; if it is given, it must equal the stored type.
        if (request.ContentType is { } typed && typed != (int)app.ContentType) throw new ValidationException("Project type cannot be changed. Create a new project instead.");
        // AppKey is compared after trimming and ignoring case, so a request that differs only in
        // letter case is accepted.
        if (!string.Equals(app.AppKey, request.AppKey.Trim(), StringComparison.OrdinalIgnoreCase)) throw new ValidationException("AppKey is immutable after creation.");
        if (!data.Categories.Any(x => x.Id == request.CategoryId)) throw new ValidationException("Category does not exist.");
        // Checks the stored showcase package before the new status is applied.
        await EnsurePublishableAsync(app, request.Status, cancellationToken);
        app.Update(request.Name, request.ShortDescription, request.Description, request.CategoryId, request.IsVisible, (SoftwareStatus)request.Status, clock.UtcNow);
        Audit(operatorId, "ApplicationUpdated", nameof(SoftwareApplication), id, request);
        await data.SaveChangesAsync(cancellationToken); return ToResponse(app);
    }
    /// <summary>
    /// Both hides the application and sets it to Disabled. Its current release pointer is left
    /// unchanged.
    /// </summary>
    public async Task DisableApplicationAsync(Guid id, CancellationToken cancellationToken = default, Guid? operatorId = null)
    {
        var app = data.Applications.SingleOrDefault(x => x.Id == id) ?? throw new NotFoundException("Application not found.");
        app.Update(app.Name, app.ShortDescription, app.Description, app.CategoryId, false, SoftwareStatus.Disabled, clock.UtcNow);
        Audit(operatorId, "ApplicationDisabled", nameof(SoftwareApplication), id, new { IsVisible = false }); await data.SaveChangesAsync(cancellationToken);
    }
    public async Task<ReleaseResponse> CreateReleaseAsync(Guid applicationId, ReleaseRequest request, CancellationToken cancellationToken = default, Guid? operatorId = null)
    {
        ValidateReleaseRequest(request);
        // Showcase projects are rejected here with a ConflictException.
        EnsureSoftware(applicationId);
        // Uniqueness is per application, version and channel, so the same version string may exist
        // once on each channel.
        if (data.Releases.Any(x => x.ApplicationId == applicationId && x.Version == request.Version && x.Channel == (ReleaseChannel)request.Channel)) throw new ConflictException("Release already exists.");
        var release = new SoftwareRelease(applicationId, request.Version, (ReleaseChannel)request.Channel, (LicenseMode)request.LicenseMode, request.EntryExecutable, request.PackageObjectKey, request.Size, request.Sha256, request.MinLauncherVersion, request.ReleaseNotes, clock.UtcNow);
        data.Add(release); Audit(operatorId, "ReleaseDraftCreated", nameof(SoftwareRelease), release.Id, request);
        await data.SaveChangesAsync(cancellationToken); return ToResponse(release);
    }
    public Task<IReadOnlyList<ReleaseResponse>> GetReleasesAsync(Guid applicationId, CancellationToken cancellationToken = default)
    {
        EnsureSoftware(applicationId);
        // AsEnumerable moves the projection into memory, so the static ToResponse method group
        // runs on loaded entities. Releases come newest first.
        return Task.FromResult<IReadOnlyList<ReleaseResponse>>(data.Releases.Where(x => x.ApplicationId == applicationId).OrderByDescending(x => x.CreatedAtUtc).AsEnumerable().Select(ToResponse).ToList());
    }
    public async Task<ReleaseResponse> UpdateReleaseAsync(Guid releaseId, ReleaseRequest request, CancellationToken cancellationToken = default, Guid? operatorId = null)
    {
        ValidateReleaseRequest(request);
        var release = data.Releases.SingleOrDefault(x => x.Id == releaseId) ?? throw new NotFoundException("Release not found.");
        EnsureSoftware(release.ApplicationId);
        // The release being edited is excluded from the duplicate check, so saving with an
        // unchanged version and channel passes.
        if (data.Releases.Any(x => x.Id != releaseId && x.ApplicationId == release.ApplicationId && x.Version == request.Version && x.Channel == (ReleaseChannel)request.Channel)) throw new ConflictException("Release already exists.");
        release.UpdateDraft(request.Version, (ReleaseChannel)request.Channel, (LicenseMode)request.LicenseMode, request.EntryExecutable, request.PackageObjectKey, request.Size, request.Sha256, request.MinLauncherVersion, request.ReleaseNotes);
        Audit(operatorId, "ReleaseDraftUpdated", nameof(SoftwareRelease), releaseId, request);
        await data.SaveChangesAsync(cancellationToken); return ToResponse(release);
    }
    /// <summary>
    /// The audit row is added directly, not through Audit, and records the new status name as its
    /// value.
    /// </summary>
    public async Task<ReleaseResponse> ChangeReleaseStatusAsync(Guid operatorId, Guid releaseId, ReleaseStatus status, CancellationToken cancellationToken = default)
    {
        var release = data.Releases.SingleOrDefault(x => x.Id == releaseId) ?? throw new NotFoundException("Release not found.");
        var app = EnsureSoftware(release.ApplicationId);
        switch (status)
        {
            // Case order matters. Only a SoldaFen/HubSubscription publish becomes the current
            // release. The unguarded Published case must stay last to reject the remaining
            // combination.
            case ReleaseStatus.Published when release.Channel == ReleaseChannel.SoldaFen && release.LicenseMode == LicenseMode.HubSubscription:
                // Only this combination moves the application's current release pointer to the
                // newly published release.
                release.Publish(clock.UtcNow); app.SetCurrentRelease(release.Id, clock.UtcNow); break;
            // Other channels publish without touching the current release pointer.
            case ReleaseStatus.Published when release.Channel != ReleaseChannel.SoldaFen: release.Publish(clock.UtcNow); break;
            // Reached only for a SoldaFen release without HubSubscription licensing, a pairing
            // ValidateReleaseRequest already refuses on create and update.
            case ReleaseStatus.Published: throw new ValidationException("A SoldaFen release must use HubSubscription licensing.");
            // Disabling the current release clears the pointer without choosing a replacement.
            case ReleaseStatus.Disabled: release.Disable(); if (app.CurrentVersionId == release.Id) app.SetCurrentRelease(null, clock.UtcNow); break;
            // Rolling back the current release falls back to the latest other qualifying release
            // by PublishedAtUtc, or to null if none exists.
            case ReleaseStatus.RolledBack:
                release.RollBack();
                if (app.CurrentVersionId == release.Id)
                    app.SetCurrentRelease(data.Releases
                        .Where(x => x.ApplicationId == app.Id && x.Id != release.Id && x.Status == ReleaseStatus.Published && x.Channel == ReleaseChannel.SoldaFen && x.LicenseMode == LicenseMode.HubSubscription)
                        .OrderByDescending(x => x.PublishedAtUtc).FirstOrDefault()?.Id, clock.UtcNow);
                break;
            // Any other target status, such as returning to a draft, is refused.
            default: throw new ValidationException("Unsupported release transition.");
        }
        // The action name is built from the enum, for example "ReleasePublished".
        data.Add(new AdminAuditLog(operatorId, $"Release{status}", nameof(SoftwareRelease), release.Id.ToString(), null, status.ToString(), null, clock.UtcNow));
        await data.SaveChangesAsync(cancellationToken); return ToResponse(release);
    }
    /// <summary>
    /// Throws when no settings row exists. If more than one row exists, SingleOrDefault throws as
    /// well.
    /// </summary>
    public Task<SystemSettingsResponse> GetSettingsAsync(CancellationToken cancellationToken = default) => Task.FromResult(AdminWorkspaceService.ToResponse(data.Settings.SingleOrDefault() ?? throw new NotFoundException("System settings are not initialized.")));
    /// <summary>
    /// Media URLs carry UpdatedAtUtc ticks as a version query, so any update to the application
    /// changes every URL. ShowcaseRevision is the last '/' segment of the package key, so a key
    /// "p/x/r3" yields "r3".
    /// </summary>
    private static ApplicationResponse ToResponse(SoftwareApplication x) => new(x.Id, x.AppKey, x.Name, x.ShortDescription, x.Description, x.CategoryId, (int)x.Status, x.IsVisible, x.CurrentVersionId)
    {
        ContentType = (int)x.ContentType,
        HasShowcasePage = x.ShowcasePackageObjectKey is not null,
        ShowcaseRevision = x.ShowcasePackageObjectKey?.Split('/').Last(),
        IconUrl = x.IconObjectKey is null ? null : $"api/catalog/applications/{x.Id:D}/media/icon?v={x.UpdatedAtUtc.UtcTicks}",
        CoverUrl = x.CoverImageObjectKey is null ? null : $"api/catalog/applications/{x.Id:D}/media/cover?v={x.UpdatedAtUtc.UtcTicks}",
        ScreenshotUrls = x.ScreenshotObjectKeys.Select((_, index) => $"api/catalog/applications/{x.Id:D}/media/screenshots/{index}?v={x.UpdatedAtUtc.UtcTicks}").ToArray(),
        MediaVersion = x.UpdatedAtUtc.UtcTicks
    };
    /// <summary>
    /// The application's current release when it is published on the SoldaFen channel with
    /// HubSubscription licensing, the only kind a client may download.
    /// </summary>
    internal SoftwareRelease? CurrentRelease(SoftwareApplication app) => app.CurrentVersionId is { } releaseId ? data.Releases.SingleOrDefault(x => x.Id == releaseId && x.Status == ReleaseStatus.Published && x.Channel == ReleaseChannel.SoldaFen && x.LicenseMode == LicenseMode.HubSubscription) : null;
    internal static ReleaseResponse ToResponse(SoftwareRelease x) => new(x.Id, x.ApplicationId, x.Version, (int)x.Channel, (int)x.LicenseMode, x.EntryExecutable, x.PackageObjectKey, x.Size, x.Sha256, x.MinLauncherVersion, x.ReleaseNotes, (int)x.Status, x.PublishedAtUtc);
    /// <summary>
    /// Does nothing when operatorId is null. Otherwise the user must exist, be Active and be Admin
    /// or SuperAdmin. The log entry, holding the metadata serialized as JSON, is only added here
    /// and is saved by the caller.
    /// </summary>
    private void Audit(Guid? operatorId, string action, string targetType, Guid targetId, object metadata)
    { if (operatorId is null) return; var admin = data.Users.SingleOrDefault(x => x.Id == operatorId); if (admin is null || admin.Status != UserStatus.Active || admin.PermissionLevel is not (PermissionLevel.Admin or PermissionLevel.SuperAdmin)) throw new ForbiddenException("Active Admin permission required."); data.Add(new AdminAuditLog(operatorId.Value, action, targetType, targetId.ToString(), null, JsonSerializer.Serialize(metadata), null, clock.UtcNow)); }
    
    /// <summary>
    /// A category name is valid only if it has 1 to 128 characters after trimming, so a
    /// whitespace-only name fails. A null ContentType passes.
    /// </summary>
    private static void ValidateCategoryRequest(CategoryRequest request)
    {
        if (request.ContentType is { } contentType && !Enum.IsDefined((ContentType)contentType))
            throw new ValidationException("Unknown content type.");
        if (string.IsNullOrWhiteSpace(request.Name) || request.Name.Trim().Length > 128)
            throw new ValidationException("Category name must be between 1 and 128 characters.");
    }

    /// <summary>
    /// AppKey, after trimming, must pass IsSafeFilePath and must start with a letter or digit, with
    /// 1 to 80 characters in total drawn from letters, digits, '.', '_' and '-'. Descriptions must
    /// be non-null but may be empty.
    /// </summary>
    private static void ValidateApplicationRequest(ApplicationRequest request)
    {
        if (request.ContentType is { } contentType && !Enum.IsDefined((ContentType)contentType))
            throw new ValidationException("Unknown content type.");
        if (string.IsNullOrWhiteSpace(request.AppKey) || !ReleasePackagePreflight.IsSafeFilePath(request.AppKey.Trim()) ||
            !Regex.IsMatch(request.AppKey.Trim(), "^[a-zA-Z0-9][a-zA-Z0-9._-]{0,79}$", RegexOptions.CultureInvariant) ||
            string.IsNullOrWhiteSpace(request.Name) || request.Name.Trim().Length > 160 ||
            request.ShortDescription is null || request.Description is null || !Enum.IsDefined((SoftwareStatus)request.Status))
            throw new ValidationException("Application metadata is incomplete or invalid.");
    }

    /// <summary>
    /// Walks up from the proposed parent to a root. Example: A is B's parent, and setting A's
    /// parent to B visits B, then B's parent A, which equals categoryId, so the change is rejected.
    /// </summary>
    private void ValidateCategoryParent(Guid? categoryId, Guid? parentId)
    {
        if (parentId is null) return;
        var categoryMap = data.Categories.ToDictionary(x => x.Id);
        var visited = new HashSet<Guid>();
        Guid? parent = parentId;
        while (parent is not null)
        {
            var current = parent.Value;
            // The visited set also catches a cycle that already exists above the parent without
            // passing through categoryId, which would otherwise loop forever.
            if (current == categoryId || !visited.Add(current)) throw new ValidationException("Category hierarchy cannot contain a cycle.");
            if (!categoryMap.TryGetValue(current, out var ancestor)) throw new ValidationException("Parent category does not exist.");
            parent = ancestor.ParentId;
        }
    }

    /// <summary>
    /// Used by every release operation. It returns the application so ChangeReleaseStatus can
    /// update its current release.
    /// </summary>
    public SoftwareApplication EnsureSoftware(Guid id)
    {
        var application = data.Applications.SingleOrDefault(x => x.Id == id) ?? throw new NotFoundException("Application not found.");
        if (application.ContentType != ContentType.Software)
            throw new ConflictException("Showcase projects do not support software releases, downloads or launch.");
        return application;
    }

    /// <summary>
    /// Applies only when a showcase project is being set to Published. Other content types and
    /// statuses return at once.
    /// </summary>
    private async Task EnsurePublishableAsync(SoftwareApplication app, int status, CancellationToken ct)
    {
        if (app.ContentType != ContentType.Showcase || status != (int)SoftwareStatus.Published) return;
        if (app.ShowcasePackageObjectKey is null) throw new ValidationException("Upload and validate a web page before publishing the showcase project.");
        if (showcaseStore is null || !await showcaseStore.ExistsAsync(app.ShowcasePackageObjectKey, ct)) throw new ValidationException("The web page package is missing. Upload it again before publishing.");
        await using var source = await showcaseStore.OpenReadAsync(app.ShowcasePackageObjectKey, ct);
        using var buffer = new MemoryStream(); var chunk = new byte[81920]; int read;
        // The package is read into memory in 81920-byte chunks.
        while ((read = await source.ReadAsync(chunk, ct)) > 0)
        {
            // The size is checked before writing, so the buffer never exceeds
            // ShowcasePackage.MaxUploadBytes.
            if (buffer.Length + read > ShowcasePackage.MaxUploadBytes) throw new ValidationException("Web page package exceeds 20 MB.");
            await buffer.WriteAsync(chunk.AsMemory(0, read), ct);
        }
        // The whole package is handed to ShowcasePackage.Read, whose return value is not used
        // here.
        ShowcasePackage.Read(buffer.ToArray(), false);
    }

    /// <summary>
    /// A category counts as visible when its own flag is set, it is not a showcase category while
    /// showcase items are hidden, and its parent is visible, recursively up to a root. A missing
    /// parent or a cycle makes the whole chain invisible.
    /// </summary>
    private HashSet<Guid> GetVisibleCategoryIds(bool client)
    {
        var categories = data.Categories.ToDictionary(x => x.Id);
        var visible = new HashSet<Guid>(); var includeShowcase = !client || data.Settings.SingleOrDefault()?.ShowShowcaseItems != false;
        bool IsVisible(Guid id, HashSet<Guid> visiting)
        {
            // Positive results are memoized in visible, so each visible chain is walked only once.
            // Negative results are recomputed.
            if (visible.Contains(id)) return true;
            if (!categories.TryGetValue(id, out var category) || !category.IsVisible || (!includeShowcase && category.ContentType == ContentType.Showcase) || !visiting.Add(id)) return false;
            // A root, one with no ParentId, is visible on its own flag alone.
            var ok = category.ParentId is not { } parent || IsVisible(parent, visiting);
            visiting.Remove(id); if (ok) visible.Add(id); return ok;
        }
        // Each top-level call gets a fresh visiting set, so cycle detection applies only within
        // one upward walk.
        foreach (var id in categories.Keys) IsVisible(id, new());
        return visible;
    }

    private static void ValidateReleaseRequest(ReleaseRequest request)
    {
        // Channel and license mode must be defined enum values. Next, SoldaFen and HubSubscription
        // must go together: SoldaFen with any other license, or HubSubscription on another
        // channel, is rejected.
        if (!Enum.IsDefined((ReleaseChannel)request.Channel) || !Enum.IsDefined((LicenseMode)request.LicenseMode)) throw new ValidationException("Unknown release channel or license mode.");
        // The SoldaFen channel and HubSubscription licensing must appear together or not at all.
        if ((request.Channel == (int)ReleaseChannel.SoldaFen) != (request.LicenseMode == (int)LicenseMode.HubSubscription))
            throw new ValidationException("HubSubscription licensing is reserved for the SoldaFen channel.");
        // Version must be 1 to 64 characters from the allowed set. Size must be between 1 and
        // MaxPackageSize. A null Sha256 gives a null length, which is not 64, so it is rejected
        // before All is reached. MinLauncherVersion must parse as a System.Version, such as
        // "1.2.0".
        if (string.IsNullOrWhiteSpace(request.Version) || string.IsNullOrWhiteSpace(request.EntryExecutable) || string.IsNullOrWhiteSpace(request.PackageObjectKey) ||
            request.Size <= 0 || request.Size > MaxPackageSize || !Regex.IsMatch(request.Version, "^[a-zA-Z0-9][a-zA-Z0-9._-]{0,63}$", RegexOptions.CultureInvariant) ||
            !ReleasePackagePreflight.IsSafeFilePath(request.Version) || !ReleasePackagePreflight.IsSafeFilePath(request.EntryExecutable) || !request.EntryExecutable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
            !ReleasePackagePreflight.IsSafeFilePath(request.PackageObjectKey) ||
            request.Sha256?.Length != 64 || !request.Sha256.All(Uri.IsHexDigit) || !Version.TryParse(request.MinLauncherVersion, out _))
            throw new ValidationException("Release metadata is incomplete or invalid.");
    }
}
