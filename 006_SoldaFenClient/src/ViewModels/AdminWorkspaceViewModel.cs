/*
 * Drives an administrator workspace: it keeps selection state and one shared Form object, turns
 * commands into calls on the API client, and reloads the affected lists afterward. Every command
 * that calls the API runs through ExecuteAsync, directly or via HandoffAction, which puts progress
 * and success text on Status and shows any exception's message in an error dialog. Selection
 * setters copy the chosen item into Form, and each reload remembers the selected ID, replaces the
 * collection and reselects by that ID. A handoff path scans or reads package candidates, checks
 * them against the loaded catalog and fills draft fields. Images are uploaded in a separate
 * confirmed step, and saved products can be exported to an archive.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Collections.ObjectModel;
using SoldaFen.Client.Services;
using SoldaFen.Contracts;
using SoldaFen.Application.Services;

namespace SoldaFen.Client.ViewModels;

/// <summary>
/// The selection setters use Set as returning true only when the stored value changed, so Form is
/// refilled only on a real change of selection.
/// </summary>
public sealed class AdminWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// The candidate last applied to the form. UploadCandidateMediaAsync refuses to run without it.
    /// The SelectedApplication setter clears it when the selected ID changes, NewApplicationCommand
    /// clears it, and SaveApplicationAsync puts it back after its reload when the AppKey still
    /// matches.
    /// </summary>
    private AppFolderCandidate? _activeCandidate;
    /// <summary>
    /// Set and cleared only by HandoffAction, so only one handoff operation runs at a time.
    /// </summary>
    private bool _handoffBusy;
    private readonly SoldaFen.Client.Services.SoldaFenApiClient _api;
    private readonly IDialogService _dialogs;
    private readonly Func<string> _pickPackage;
    /// <summary>
    /// The constructor replaces a missing picker with one that returns null, and every caller
    /// returns early on a null path.
    /// </summary>
    private readonly Func<string> _pickReleaseManifest;
    private readonly Func<string> _pickImage;
    /// <summary>
    /// Read only by IsSuperAdmin, which gates guest access, permission changes, global settings and
    /// platform mode.
    /// </summary>
    private readonly int _permissionLevel;
    /// <summary>
    /// Path of the ZIP that PreparePackageAsync hashed, so UploadPackageAsync sends that same file
    /// instead of asking again. Changing the application or release selection clears it, and so
    /// does applying a candidate. SaveReleaseAsync restores it after its reload reselects the
    /// release.
    /// </summary>
    private string? _preparedPackagePath;
    private AdminDashboardResponse? _dashboard;
    private AdminUserResponse? _selectedUser;
    private CategoryResponse? _selectedCategory;
    private ApplicationResponse? _selectedApplication;
    private ReleaseResponse? _selectedRelease;
    private FeedbackResponse? _selectedFeedback;
    private ReviewResponse? _selectedReview;
    private NewsResponse? _selectedNews;
    private SystemSettingsResponse? _settings;
    private PlatformModeResponse? _platformMode;
    private AdminPaymentResponse? _selectedPayment;
    private GuestAccessResponse? _guestAccess;
    /// <summary>
    /// Page offsets for the paged lists. Each page request asks for 100 rows starting at the
    /// matching offset.
    /// </summary>
    private int _usersSkip;
    private int _paymentsSkip;
    private int _feedbackSkip;
    private int _reviewsSkip;
    private int _auditSkip;
    /// <summary>
    /// A plain auto-property with no change notification, so ScanCandidatesAsync raises it by hand
    /// after changing it.
    /// </summary>
    public AppFolderCandidate? SelectedHandoffCandidate { get; set; }
    public string HandoffLanguage { get => _handoffLanguage; set => Set(ref _handoffLanguage, value); }
    public string HandoffSummary { get => _handoffSummary; private set => Set(ref _handoffSummary, value); }
    public bool IsHandoffIdle => !_handoffBusy;

    /// <summary>
    /// Wraps ExecuteAsync with the busy flag. A call made while another handoff operation runs
    /// returns at once, with no status change and no error. The finally block clears the flag and
    /// raises IsHandoffIdle however the action ends.
    /// </summary>
    private async Task HandoffAction(Func<Task> action, string success)
    {
        if (_handoffBusy) return;
        _handoffBusy = true;
        Raise(nameof(IsHandoffIdle));
        try { await ExecuteAsync(action, success); }
        finally { _handoffBusy = false; Raise(nameof(IsHandoffIdle)); }
    }

    /// <summary>
    /// Scan runs on a worker thread through Task.Run, and the collection is filled after the await
    /// on the calling context. For example, 3 candidates and 25 issues give "3 candidates; 25
    /// rejected." followed by the first 20 issue lines.
    /// </summary>
    public Task ScanCandidatesAsync(string root) => HandoffAction(async () =>
    {
        var result = await Task.Run(() => PackageHandoffArchive.Scan(root));
        HandoffCandidates.Clear();
        foreach (var candidate in result.Candidates) HandoffCandidates.Add(candidate);
        // Selects the first candidate, or null when the scan found none.
        SelectedHandoffCandidate = HandoffCandidates.FirstOrDefault();
        Raise(nameof(SelectedHandoffCandidate));
        HandoffSummary = result.Candidates.Count + " candidates; " + result.Issues.Count + " rejected.\n" + string.Join("\n", result.Issues.Take(20));
    }, "Candidates checked");

    /// <summary>
    /// Reads the descriptor again from disk instead of reusing the scan result, so the fill uses
    /// the file as it is now.
    /// </summary>
    public Task ApplySelectedCandidateAsync() => HandoffAction(async () =>
    {
        var selected = SelectedHandoffCandidate ?? throw new ArgumentException("Select a candidate.");
        var candidate = await Task.Run(() => PackageHandoffArchive.ReadCandidate(selected.DescriptorPath));
        await ApplyCandidateCoreAsync(candidate);
    }, "Candidate filled; review and save drafts explicitly");

    public ObservableCollection<AppFolderCandidate> HandoffCandidates { get; } = new();
    public IReadOnlyList<string> HandoffLanguages { get; } = ["zh", "en", "ja"];

    /// <summary>
    /// Every check runs before the confirmation, so a rejected candidate leaves Form untouched. The
    /// AppKey is matched case-insensitively against the loaded Applications list, not against the
    /// server, and two or more matches stop the fill.
    /// </summary>
    private async Task ApplyCandidateCoreAsync(AppFolderCandidate candidate)
    {
        var existing = Applications.Where(x => string.Equals(x.AppKey, candidate.Release.AppKey, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (existing.Length > 1) throw new InvalidDataException("Ambiguous AppKey match.");
        var match = existing.SingleOrDefault();
        var manifest = candidate.Handoff?.Manifest;
        // An AppKey match must be a software product, and when the manifest
        // carries a formal ID, that ID must equal the match's ID. Otherwise the candidate would
        // overwrite a different product's drafts.
        if (match is not null && (match.ContentType != (int)SoldaFen.Domain.Enums.ContentType.Software || manifest?.ApplicationId is Guid id && id != match.Id)) throw new InvalidDataException("Formal product identity/type differs.");
        // A formal product ID with no matching AppKey means the loaded catalog may be out of date,
        // so the fill stops instead of starting a new product draft.
        if (match is null && manifest?.ApplicationId is not null) throw new InvalidDataException("Refresh the catalog: formal product ID is not present.");
        // Only an existing product can already hold releases. The host is asked directly, because
        // the Releases list may belong to another selection or may not be loaded.
        if (match is not null)
        {
            var releases = await _api.GetAdminReleasesAsync(match.Id);
            // The channel must be equal and the version is compared case-insensitively. For
            // example, "1.2.0-Beta" on a channel that already holds "1.2.0-beta" counts as
            // existing.
            if (releases.Any(x => x.Channel == candidate.Release.Channel && string.Equals(x.Version, candidate.Release.Version, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("This channel/version already exists. Choose a new version; existing releases are not overwritten.");
        }
        var language = HandoffLanguage;
        if (!HandoffLanguages.Contains(language)) throw new InvalidDataException("Select zh/en/ja.");
        // A legacy package with no manifest gets an empty title, which passes the length check and
        // leaves the name to the defaults below.
        var title = manifest is null ? "" : PackageHandoffArchive.Text(manifest, "Title", language);
        if (title.Length > 160) throw new InvalidDataException("Title exceeds the host's 160-character limit. Shorten the local title and create a new candidate.");
        // If the prompt is declined, Confirm sets Status to "Cancelled", which ExecuteAsync keeps
        // in place of its success text.
        if (!Confirm(ClientLanguage.Text("Fill candidate drafts? Existing form edits will be replaced. Nothing is saved or published."))) return;
        // Assigning the match runs the SelectedApplication setter, which copies the stored product
        // into Form and empties Releases. Null starts a new product.
        SelectedApplication = match; SelectedRelease = null; _preparedPackagePath = null;
        if (match is null)
        {
            // A new product starts with its AppKey as its name, content type 0 (the value
            // RequireSoftware accepts), and the selected category's ID, or an empty string when
            // none is selected.
            Form.AppKey = candidate.Release.AppKey; Form.AppName = candidate.Release.AppKey; Form.AppShortDescription = ""; Form.AppDescription = ""; Form.AppContentType = 0; Form.AppStatus = 1; Form.AppVisible = true; Form.AppCategoryId = SelectedCategory?.Id.ToString() ?? "";
        }
        if (manifest is not null)
        {
            // Only non-empty manifest texts replace fields, so missing translations keep the
            // matched product's text or the defaults above.
            if (title.Length > 0) Form.AppName = title;
            var summary = PackageHandoffArchive.Text(manifest, "Summary", language); if (summary.Length > 0) Form.AppShortDescription = summary;
            var description = PackageHandoffArchive.Text(manifest, "Description", language); if (description.Length > 0) Form.AppDescription = description;
        }
        // FillRelease overwrites every release field, ReleaseNotes included. The next line then
        // replaces the notes with the manifest's notes in the chosen language when these are
        // non-empty.
        FillRelease(candidate.Release);
        if (manifest is not null && PackageHandoffArchive.Text(manifest, "ReleaseNotes", language) is { Length: > 0 } notes) Form.ReleaseNotes = notes;
        // This must follow the SelectedApplication assignment above, because that setter clears
        // _activeCandidate whenever the selected ID changes.
        _activeCandidate = candidate;
        HandoffSummary = manifest is null ? ClientLanguage.Text("Legacy package: fill missing product text and images manually.") : ClientLanguage.Text("Draft fields filled. Images require a separate confirmed upload; save the product first. Other languages remain in the exchange archive.");
    }

    /// <summary>
    /// Copies the descriptor into the release form fields. Size is written with the invariant
    /// culture as plain digits, which SaveReleaseAsync later reads back with long.Parse.
    /// </summary>
    private void FillRelease(AppFolderReleaseDescriptor descriptor)
    {
        Form.ReleaseVersion = descriptor.Version;
        Form.ReleaseChannel = descriptor.Channel;
        Form.LicenseMode = descriptor.LicenseMode;
        Form.EntryExecutable = descriptor.EntryExecutable;
        Form.PackageObjectKey = descriptor.PackageObjectKey;
        Form.ReleaseSize = descriptor.Size.ToString(CultureInfo.InvariantCulture);
        Form.ReleaseSha256 = descriptor.Sha256;
        Form.MinLauncherVersion = descriptor.MinLauncherVersion;
        Form.ReleaseNotes = descriptor.ReleaseNotes;
    }

    /// <summary>
    /// Keys have the form "appId/role/order/sha256" and last for the life of the view model. A
    /// repeated upload for the same product therefore skips images already sent. For example, if
    /// the third of five images fails, the next run sends only the third through fifth.
    /// </summary>
    private readonly HashSet<string> _uploadedHandoffImages = [];
    public Task UploadCandidateMediaAsync() => HandoffAction(async () =>
    {
        // Media can only be attached to the selected product, and only when it is a software
        // product.
        var app = RequireSoftware();
        var active = _activeCandidate ?? throw new InvalidOperationException("Apply a candidate first.");
        // The candidate is read from disk again and compared with the one applied. The AppKey is
        // compared case-insensitively and the release descriptor with !=, and the manifest is
        // compared through its JSON serialization, so a changed candidate file stops the upload.
        var candidate = await Task.Run(() => PackageHandoffArchive.ReadCandidate(active.DescriptorPath));
        var bundle = candidate.Handoff ?? throw new InvalidDataException("No optional media archive.");
        if (!string.Equals(candidate.Release.AppKey, app.AppKey, StringComparison.OrdinalIgnoreCase) || bundle.Manifest.ApplicationId is Guid manifestId && manifestId != app.Id || candidate.Release != active.Release || System.Text.Json.JsonSerializer.Serialize(bundle.Manifest) != System.Text.Json.JsonSerializer.Serialize(active.Handoff?.Manifest))
            throw new InvalidDataException("Candidate/product changed. Apply the candidate again before uploading images.");
        // Takes a fresh server copy for the current screenshot count. Single throws if the product
        // is no longer in the list.
        var fresh = (await _api.GetAdminApplicationsAsync()).Single(x => x.Id == app.Id);
        // Sorts by Order, so icon, cover and screenshots go up in manifest order, and drops images
        // already recorded as uploaded for this product.
        var media = bundle.Manifest.Media.OrderBy(x => x.Order).Where(x => !_uploadedHandoffImages.Contains($"{app.Id}/{x.Role}/{x.Order}/{x.Sha256}")).ToArray();
        // For example, 7 stored screenshots plus 4 new ones make 11, which is refused before
        // anything is sent. Screenshots already uploaded in this session are not counted twice.
        if (fresh.ScreenshotUrls.Count + media.Count(x => x.Role == "Screenshot") > 10)
            throw new InvalidOperationException("At most 10 screenshots are allowed. Remove old screenshots before appending these.");
        // When nothing is left to send, the method returns before the confirmation, and Status
        // still gets the success text.
        if (media.Length == 0) { HandoffSummary = ClientLanguage.Text("No new candidate images to upload."); return; }
        if (!Confirm(ClientLanguage.Text("Upload candidate images now? Icon/cover will be replaced; screenshots will be appended. Each successful upload takes effect immediately."))) return;
        foreach (var image in media)
        {
            // Checked before every upload because the selection can change while an upload is
            // awaited. Images sent before the stop stay uploaded and recorded.
            if (SelectedApplication?.Id != app.Id) throw new InvalidOperationException("Product selection changed; upload stopped.");
            await _api.UploadHandoffImageAsync(app.Id, image, bundle.Files[image.RelativePath]);
            // An image is recorded only after its upload returns, so a failed image is tried again
            // on the next run.
            _uploadedHandoffImages.Add($"{app.Id}/{image.Role}/{image.Order}/{image.Sha256}");
        }
        await LoadCatalogAsync(); await LoadAuditAsync(); HandoffSummary = ClientLanguage.Text("Candidate images uploaded. Review the product before publishing.");
    }, "Candidate media upload finished");

    /// <summary>
    /// Builds an archive from the host's saved copy of the selected product, with texts in one
    /// chosen language and every stored image. The export is abandoned if the product changes while
    /// it is being read.
    /// </summary>
    public Task ExportCurrentProductAsync(string path) => HandoffAction(async () =>
    {
        var selected = SelectedApplication ?? throw new ArgumentException("Select a saved product.");
        var language = HandoffLanguage;
        if (!HandoffLanguages.Contains(language)) throw new InvalidDataException("Select zh/en/ja.");
        // Export only host-saved data; keep unsaved form drafts out of archives.
        var app = (await _api.GetAdminApplicationsAsync()).Single(x => x.Id == selected.Id);
        var text = new List<HandoffText> { new(language, "Title", app.Name), new(language, "Summary", app.ShortDescription), new(language, "Description", app.Description) };
        var media = new List<HandoffMedia>(); var files = new Dictionary<string, byte[]>();
        // Downloads one stored image (role in lower case, with an optional screenshot index),
        // measures it and hashes it. The archive path comes from the hash, so identical images
        // share one file entry, but each still gets its own media entry.
        async Task Add(string role, int order, int? index = null)
        {
            var bytes = await _api.ReadAdminCatalogImageAsync(app.Id, role.ToLowerInvariant(), index);
            var (width, height, extension) = PackageHandoffArchive.ImageInfo(bytes);
            var hash = PackageHandoffArchive.Sha(bytes);
            var relative = "media/" + hash + "." + extension;
            files[relative] = bytes;
            media.Add(new HandoffMedia(role, order, "", relative, hash, bytes.LongLength, width, height, extension));
        }
        // Icon and cover are exported only when a URL is present. Each screenshot's list position
        // is used both as its order and as the server index.
        if (app.IconUrl is not null) await Add("Icon", 0);
        if (app.CoverUrl is not null) await Add("Cover", 0);
        for (var i = 0; i < app.ScreenshotUrls.Count; i++) await Add("Screenshot", i, i);
        // Do not export a partially changed snapshot.
        var after = (await _api.GetAdminApplicationsAsync()).Single(x => x.Id == app.Id);
        // Compares the JSON of the copies taken before and after the image reads. For example, a
        // screenshot added during the export changes ScreenshotUrls and aborts it.
        if (System.Text.Json.JsonSerializer.Serialize(app) != System.Text.Json.JsonSerializer.Serialize(after)) throw new InvalidOperationException("Product changed during export. Export again after edits finish.");
        // The fingerprint covers identity, the three texts, MediaVersion and the media list, and
        // its hash is stored in the manifest.
        var fingerprint = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { app.Id, app.AppKey, app.Name, app.ShortDescription, app.Description, app.MediaVersion, media });
        // Showcase is labelled "Showcase". Every other value is labelled "Software".
        var manifest = new PackageHandoff(1, "SoldaFen", app.AppKey, app.Id, app.ContentType == (int)SoldaFen.Domain.Enums.ContentType.Showcase ? "Showcase" : "Software", PackageHandoffArchive.Sha(fingerprint), DateTimeOffset.UtcNow, text, media);
        // Write runs only after every check has passed, so a failed export writes nothing to the
        // path.
        PackageHandoffArchive.Write(path, new HandoffBundle(manifest, files));
        HandoffSummary = ClientLanguage.Text("Saved host product exported. Unsaved form edits, permissions and local paths are excluded.");
    }, "Current product exported");

    /// <summary>
    /// Runs through ExecuteAsync directly, not HandoffAction, so the handoff busy flag does not
    /// block it.
    /// </summary>
    public Task UploadShowcaseAsync(string path) => ExecuteAsync(async () =>
    {
        var app = SelectedApplication ?? throw new ArgumentException("Save a draft project first.");
        // Web pages are only accepted for showcase projects. Software products take release packages
        // instead.
        if (app.ContentType != (int)SoldaFen.Domain.Enums.ContentType.Showcase) throw new ArgumentException("Only showcase projects accept web pages.");
        await _api.UploadShowcaseAsync(app.Id, path);
        await LoadCatalogAsync();
        await LoadAuditAsync();
    }, "Web page validated and uploaded. Preview it before publishing.");
    public SoldaFen.Contracts.AdminPaymentResponse? SelectedPayment { get => _selectedPayment; set => Set(ref _selectedPayment, value); }
    /// <summary>
    /// Project type can be chosen only for a product that has no saved selection yet.
    /// </summary>
    public bool CanChooseProjectType => SelectedApplication is null;
    /// <summary>
    /// Reads the saved product's type, while IsShowcaseProject reads the form, so it shows an
    /// unsaved type choice. The constructor raises it when Form.AppContentType changes.
    /// </summary>
    public bool IsSoftwareProject => SelectedApplication?.ContentType == (int)SoldaFen.Domain.Enums.ContentType.Software;
    public bool IsShowcaseProject => Form.AppContentType == (int)SoldaFen.Domain.Enums.ContentType.Showcase;
    public SoldaFen.Contracts.PlatformModeResponse? PlatformMode { get => _platformMode; private set => Set(ref _platformMode, value); }
    public AsyncRelayCommand SaveShowcaseVisibilityCommand { get; }
    public AsyncRelayCommand DeleteProjectCommand { get; }
    /// <summary>
    /// Constant true as written, so the checks in LoadAsync and ConfirmBankAsync always pass.
    /// </summary>
    public bool IsPaymentSystemEnabled => true;


    /// <summary>
    /// The default must be one of HandoffLanguages, or the apply and export steps refuse to run.
    /// </summary>
    private string _handoffLanguage = "zh";
    private string _handoffSummary = "";
    private string _status = ClientLanguage.Text("Ready");
    /// <summary>
    /// VerifyPaymentAsync also requires a Reference when the chosen status is "Confirmed" or
    /// "Refunded".
    /// </summary>
    public IReadOnlyList<string> PaymentStatuses { get; } = ["Confirmed", "Failed", "Cancelled", "Refunded"];
    public AdminWorkspaceForm Form { get; } = new();
    private string _userSearchDraft = string.Empty;
    private string _userSearch = string.Empty;
    public ObservableCollection<AdminUserResponse> Users { get; } = new();
    public ObservableCollection<SubscriptionLedgerResponse> Ledger { get; } = new();
    public ObservableCollection<AdminPaymentResponse> Payments { get; } = new();
    public ObservableCollection<CategoryResponse> Categories { get; } = new();
    public ObservableCollection<ApplicationResponse> Applications { get; } = new();
    public ObservableCollection<ReleaseResponse> Releases { get; } = new();
    public ObservableCollection<FeedbackResponse> Feedback { get; } = new();
    public ObservableCollection<ReviewResponse> Reviews { get; } = new();
    public ObservableCollection<AdminAuditResponse> Audit { get; } = new();
    public ObservableCollection<NewsResponse> News { get; } = new();
    public IReadOnlyList<int> ApplicationStatuses { get; } = [1, 2, 3];
    public IReadOnlyList<int> ReleaseChannels { get; } = [1, 2, 3, 4];
    public IReadOnlyList<int> LicenseModes { get; } = [1, 2, 3, 4, 5];
    /// <summary>
    /// The list starts at 2, and SelectedFeedback raises any lower stored status to 2, so the form
    /// always shows a value from this list.
    /// </summary>
    public IReadOnlyList<int> FeedbackStatuses { get; } = [2, 3, 4, 5, 6];
    /// <summary>
    /// Fingerprint and key pairs used by PendingKey. A retry of the same request sends the same
    /// key, and each pair's fingerprint is cleared after success.
    /// </summary>
    private string _grantFingerprint = "";
    private string _grantKey = "";
    private string _bankFingerprint = "";
    private string _bankKey = "";
    /// <summary>
    /// Wires every command. The New* commands only reset Form and selection, with no API call and
    /// no ExecuteAsync, so they leave Status unchanged.
    /// </summary>
    public AdminWorkspaceViewModel(SoldaFen.Client.Services.SoldaFenApiClient api, IDialogService dialogs, Func<string> pickPackage, int permissionLevel, Func<string>? pickImage = null, Func<string>? pickReleaseManifest = null)
    {
        _api = api; _dialogs = dialogs; _pickPackage = pickPackage; _pickImage = pickImage ?? (() => null!); _pickReleaseManifest = pickReleaseManifest ?? (() => null!); _permissionLevel = permissionLevel;
        // Only a change to AppContentType raises IsShowcaseProject, the single property here that
        // reads that field.
        Form.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Form.AppContentType)) Raise(nameof(IsShowcaseProject)); };
        SaveShowcaseVisibilityCommand = new(async()=>await ExecuteAsync(async()=>{
            // On failure the checkbox returns to the last saved value, or true before any settings
            // have loaded. Rethrowing lets ExecuteAsync report the error.
            try { Settings = await _api.SetShowcaseVisibilityAsync(Form.ShowShowcaseItems); }
            catch { Form.ShowShowcaseItems = Settings?.ShowShowcaseItems ?? true; throw; }
        },"Display setting saved"));
        DeleteProjectCommand = new(async()=>await ExecuteAsync(async()=>{
            var app=SelectedApplication??throw new ArgumentException("Select an application first."); if(!Confirm(ClientLanguage.Format("Delete project {0}?",app.Name)))return;
            // Clearing the selection also empties Releases and drops the active candidate before
            // the catalog reloads.
            await _api.DeleteApplicationAsync(app.Id); SelectedApplication=null; await LoadCatalogAsync();
        },"Project removed"));
        // AppointAdmin and RevokeAdmin pass the raw permission codes 3 and 2 to
        // ChangePermissionAsync.
        RefreshCommand = new(LoadAsync); LoadUserLedgerCommand = new(LoadUserLedgerAsync); GrantCommand = new(GrantAsync); ConfirmBankCommand = new(ConfirmBankAsync); ToggleUserCommand = new(ToggleUserAsync); AppointAdminCommand=new(()=>ChangePermissionAsync(3)); RevokeAdminCommand=new(()=>ChangePermissionAsync(2));
        SaveCategoryCommand=new(SaveCategoryAsync); NewCategoryCommand=new(()=>{SelectedCategory=null;Form.CategoryName="";Form.CategoryParentId="";Form.CategorySortOrder="0";Form.CategoryVisible=true;Form.CategoryContentType=0;return Task.CompletedTask;});
        SaveApplicationCommand=new(SaveApplicationAsync); UploadIconCommand=new(()=>UploadCatalogImageAsync("icon")); UploadCoverCommand=new(()=>UploadCatalogImageAsync("cover")); UploadScreenshotCommand=new(()=>UploadCatalogImageAsync("screenshot")); DeleteScreenshotCommand=new(DeleteScreenshotAsync);
        // _activeCandidate is cleared explicitly because setting SelectedApplication to null
        // clears it only when a product was selected. The new product's content type follows the
        // selected category, or 0.
        NewApplicationCommand=new(()=>{_activeCandidate=null;SelectedApplication=null;Form.AppKey="";Form.AppName="";Form.AppShortDescription="";Form.AppDescription="";Form.AppCategoryId=SelectedCategory?.Id.ToString()??"";Form.AppStatus=1;Form.AppVisible=true;Form.AppContentType=SelectedCategory?.ContentType??0;return Task.CompletedTask;});
        // Resets release fields to defaults: launcher version "1.0.0", channel 1 and license mode
        // 1. It also drops the prepared ZIP path.
        LoadReleasesCommand=new(LoadReleasesAsync); SaveReleaseCommand=new(SaveReleaseAsync); PreparePackageCommand=new(PreparePackageAsync); ImportAppFolderManifestCommand=new(ImportAppFolderManifestAsync); NewReleaseCommand=new(()=>{SelectedRelease=null;_preparedPackagePath=null;Form.ReleaseVersion="";Form.EntryExecutable="";Form.PackageObjectKey="";Form.ReleaseSize="";Form.ReleaseSha256="";Form.ReleaseNotes="";Form.MinLauncherVersion="1.0.0";Form.ReleaseChannel=1;Form.LicenseMode=1;return Task.CompletedTask;});
        UploadPackageCommand=new(UploadPackageAsync); PublishReleaseCommand=new(()=>ChangeReleaseStatusAsync("publish")); DisableReleaseCommand=new(()=>ChangeReleaseStatusAsync("disable")); RollbackReleaseCommand=new(()=>ChangeReleaseStatusAsync("rollback"));
        ReviewFeedbackCommand=new(ReviewFeedbackAsync); ToggleReviewCommand=new(ToggleReviewAsync); SaveSettingsCommand=new(SaveSettingsAsync); SavePlatformModeCommand=new(SavePlatformModeAsync); VerifyPaymentCommand=new(VerifyPaymentAsync); SaveGuestAccessCommand=new(SaveGuestAccessAsync);
        SaveOverviewCommand=new(SaveOverviewAsync);
        SaveNewsCommand=new(SaveNewsAsync); NewNewsCommand=new(()=>{SelectedNews=null;Form.NewsTitle="";Form.NewsSummary="";Form.NewsPublished=false;return Task.CompletedTask;});

        // A search starts again at the first page. The trimmed text is stored, so the paging
        // commands keep using it while the draft box is edited.
        SearchUsersCommand=new(()=>ExecuteAsync(async()=>{_usersSkip=0;_userSearch=UserSearchDraft.Trim();await LoadUsersAsync();},"Users loaded"));
        // Next pages add 100 with no upper bound, and a page past the end loads an empty list.
        // Previous pages clamp at 0: an offset of 50 goes to 0, not -50.
        NextUsersCommand=new(()=>ExecuteAsync(async()=>{_usersSkip+=100;await LoadUsersAsync();},"Users loaded"));
        PreviousUsersCommand=new(()=>ExecuteAsync(async()=>{_usersSkip=Math.Max(0,_usersSkip-100);await LoadUsersAsync();},"Users loaded"));
        NextPaymentsCommand=new(()=>ExecuteAsync(async()=>{_paymentsSkip+=100;await LoadPaymentsAsync();},"Payments loaded"));
        PreviousPaymentsCommand=new(()=>ExecuteAsync(async()=>{_paymentsSkip=Math.Max(0,_paymentsSkip-100);await LoadPaymentsAsync();},"Payments loaded"));
        NextFeedbackCommand=new(()=>ExecuteAsync(async()=>{_feedbackSkip+=100;await LoadFeedbackAsync();},"Feedback loaded"));
        PreviousFeedbackCommand=new(()=>ExecuteAsync(async()=>{_feedbackSkip=Math.Max(0,_feedbackSkip-100);await LoadFeedbackAsync();},"Feedback loaded"));
        NextReviewsCommand=new(()=>ExecuteAsync(async()=>{_reviewsSkip+=100;await LoadReviewsAsync();},"Reviews loaded"));
        PreviousReviewsCommand=new(()=>ExecuteAsync(async()=>{_reviewsSkip=Math.Max(0,_reviewsSkip-100);await LoadReviewsAsync();},"Reviews loaded"));
        NextAuditCommand=new(()=>ExecuteAsync(async()=>{_auditSkip+=100;await LoadAuditAsync();},"Audit loaded"));
        PreviousAuditCommand=new(()=>ExecuteAsync(async()=>{_auditSkip=Math.Max(0,_auditSkip-100);await LoadAuditAsync();},"Audit loaded"));
    }

    /// <summary>
    /// A new list is built on each read so the labels follow the current language once
    /// RefreshContentTypeLabels raises the property.
    /// </summary>
    public IReadOnlyList<ContentTypeOption> ContentTypes =>
    [
        new(0, ClientLanguage.Text("Software")),
        new(1, ClientLanguage.Text("Showcase"))
    ];

    public void RefreshContentTypeLabels() => Raise(nameof(ContentTypes));

    /// <summary>
    /// The loads run one after another inside a single ExecuteAsync, so the first failure stops the
    /// rest. For example, if the users request fails, payments, catalog, feedback, reviews, audit
    /// and settings keep their old contents.
    /// </summary>
    public async Task LoadAsync() => await ExecuteAsync(async () =>
    {
        Dashboard = await _api.GetAdminDashboardAsync();
        // Only the system owner loads guest access, matching the check in SaveGuestAccessAsync.
        if (IsSuperAdmin) await LoadGuestAccessAsync();
        await LoadOverviewAsync();
        await LoadUsersAsync();
        if (IsPaymentSystemEnabled) await LoadPaymentsAsync();
        await LoadCatalogAsync();
        await LoadFeedbackAsync();
        await LoadReviewsAsync();
        await LoadAuditAsync();
        await LoadSettingsAsync();
    }, "Workspace refreshed");

    /// <summary>
    /// Reselects the previous user by ID on the new page. A user who is no longer listed leaves the
    /// selection null, and Form.UserId keeps its old text because the setter copies only non-null
    /// users.
    /// </summary>
    private async Task LoadUsersAsync()
    {
        var selectedId = SelectedUser?.Id;
        Replace(Users, await _api.GetAdminUsersAsync(_usersSkip, 100, default, _userSearch));
        SelectedUser = Users.FirstOrDefault(x => x.Id == selectedId);
    }
    /// <summary>
    /// The overview description and the news list come from one call. The news selection is
    /// restored by ID in the same way as the other lists.
    /// </summary>
    private async Task LoadOverviewAsync()
    {
        var selectedId=SelectedNews?.Id;
        var value=await _api.GetAdminOverviewAsync();
        Form.OverviewDescription=value.Description;
        Replace(News,value.News);
        SelectedNews=News.FirstOrDefault(x=>x.Id==selectedId);
    }
    /// <summary>
    /// Copies the server's guest access state into Form. Mode maps to a zero-based index clamped to
    /// 0..2, so mode 1 gives 0 and mode 3 or higher gives 2. A missing duration shows as 60, and
    /// missing times show as empty text.
    /// </summary>
    private async Task LoadGuestAccessAsync()
    {
        var value = await _api.GetGuestAccessAsync();
        GuestAccess = value;
        Form.GuestAccessEnabled = GuestAccess.Enabled;
        Form.GuestAccessModeIndex = Math.Clamp(GuestAccess.Mode - 1, 0, 2);
        Form.GuestDurationMinutes = (GuestAccess.DurationMinutes ?? 60).ToString(CultureInfo.InvariantCulture);
        Form.GuestStartsLocal = GuestAccess.StartsAtUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "";
        Form.GuestExpiresLocal = GuestAccess.ExpiresAtUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "";
    }
    /// <summary>
    /// Only the system owner may save. The confirmation wording depends on whether access is being
    /// opened or closed.
    /// </summary>
    private async Task SaveGuestAccessAsync()=>await ExecuteAsync(async()=>{
        if(!IsSuperAdmin)throw new UnauthorizedAccessException(ClientLanguage.Text("System owner required."));
        if(!Confirm(ClientLanguage.Text(Form.GuestAccessEnabled?"Open temporary software access to all guests?":"Close guest software access immediately?")))return;
        var mode=Form.GuestAccessModeIndex+1;
        // Only the fields of the chosen mode are sent: mode 1 sends a duration, mode 2 a start and
        // an expiry, and mode 3 only an expiry. Disabled access sends none of them. Badly
        // formatted numbers or times throw, and the message appears in the error dialog.
        var request=new UpdateGuestAccessRequest(Form.GuestAccessEnabled,mode,Form.GuestAccessEnabled&&mode==1?int.Parse(Form.GuestDurationMinutes,CultureInfo.InvariantCulture):null,Form.GuestAccessEnabled&&mode==2?ParseGuestLocalTime(Form.GuestStartsLocal):null,Form.GuestAccessEnabled&&mode is 2 or 3?ParseGuestLocalTime(Form.GuestExpiresLocal):null);
        var value=await _api.UpdateGuestAccessAsync(request);
        GuestAccess=value;
        // Reloads so the form reflects what the server stored, not what was typed.
        await LoadGuestAccessAsync();
        await LoadAuditAsync();
    },"Guest access saved");
    /// <summary>
    /// Accepts only the exact "yyyy-MM-dd HH:mm" form and rejects local times that do not exist
    /// because of a clock change. It then applies the local offset of that moment, so a time
    /// entered at UTC+2 becomes two hours earlier in UTC.
    /// </summary>
    private static DateTimeOffset ParseGuestLocalTime(string value)
    {
        if(!DateTime.TryParseExact(value,"yyyy-MM-dd HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out var local)||TimeZoneInfo.Local.IsInvalidTime(local))throw new ArgumentException("Enter a valid local date and time as yyyy-MM-dd HH:mm.");
        return new DateTimeOffset(local,TimeZoneInfo.Local.GetUtcOffset(local)).ToUniversalTime();
    }
    private async Task SaveOverviewAsync()=>await ExecuteAsync(async()=>{
        await _api.UpdateOverviewAsync(new(Form.OverviewDescription));
        await LoadOverviewAsync();
        await LoadAuditAsync();
    },"Overview saved");
    private async Task SaveNewsAsync()=>await ExecuteAsync(async()=>{
        var request=new SaveNewsRequest(Form.NewsTitle,Form.NewsSummary,Form.NewsPublished);
        // A selected news item is updated and otherwise a new one is created. The saved item is
        // reselected by ID after the reload.
        var saved=SelectedNews is {} value?await _api.UpdateNewsAsync(value.Id,request):await _api.CreateNewsAsync(request);
        await LoadOverviewAsync();
        await LoadAuditAsync();
        SelectedNews=News.FirstOrDefault(x=>x.Id==saved.Id);
    },"News saved");
    private async Task LoadPaymentsAsync() => Replace(Payments, await _api.GetAdminPaymentsAsync(_paymentsSkip, 100));
    private async Task LoadFeedbackAsync() { var selectedId = SelectedFeedback?.Id; Replace(Feedback, await _api.GetAdminFeedbackAsync(_feedbackSkip, 100)); SelectedFeedback = Feedback.FirstOrDefault(x => x.Id == selectedId); }
    private async Task LoadReviewsAsync() { var selectedId = SelectedReview?.Id; Replace(Reviews, await _api.GetAdminReviewsAsync(_reviewsSkip, 100)); SelectedReview = Reviews.FirstOrDefault(x => x.Id == selectedId); }

    /// <summary>
    /// Category and application IDs are captured before the lists are replaced. The category tree
    /// is flattened so that every level appears in the single Categories list.
    /// </summary>
    private async Task LoadCatalogAsync()
    {
        var categories = await _api.GetAdminCategoriesAsync();
        var categoryId = SelectedCategory?.Id;
        var applicationId = SelectedApplication?.Id;
        Replace(Categories, Flatten(categories).ToList());
        Replace(Applications, await _api.GetAdminApplicationsAsync());
        SelectedCategory = Categories.FirstOrDefault(x => x.Id == categoryId);
        // Reassigning goes through the SelectedApplication setter, which keeps _activeCandidate
        // while the ID stays the same. When Set reports a change, the setter refills Form from the
        // server copy and empties Releases.
        SelectedApplication = Applications.FirstOrDefault(x => x.Id == applicationId);
    }

    /// <summary>
    /// Platform mode and settings come from two calls. Only the mode text "Free" ticks the FreeMode
    /// box.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        PlatformMode = await _api.GetPlatformModeAsync();
        Form.FreeMode = PlatformMode.Mode == "Free";
        Settings = await _api.GetAdminSettingsAsync();
        Form.GuestSessionMinutes = Settings.GuestSessionMinutes.ToString();
        Form.DefaultSubscriptionMonths = Settings.DefaultSubscriptionMonths.ToString();
        Form.MinFeedbackRewardMonths = Settings.MinFeedbackRewardMonths.ToString();
        Form.MaxActiveDevices = Settings.MaxActiveDevices?.ToString() ?? "";
        Form.MinimumLauncherVersion = Settings.MinimumLauncherVersion;
        Form.ShowShowcaseItems = Settings.ShowShowcaseItems;
        Form.ShowPublicReviews = Settings.ShowPublicReviews;
        // Uses RegistrationMode when the server sends it. Otherwise RegistrationEnabled maps to
        // index 1 and a disabled flag to 0.
        Form.RegistrationModeIndex = Settings.RegistrationMode is { } mode ? (int)mode : Settings.RegistrationEnabled ? 1 : 0;
        Form.MaintenanceMode = Settings.MaintenanceMode;
    }

    public SoldaFen.Contracts.AdminDashboardResponse? Dashboard { get => _dashboard; private set => Set(ref _dashboard, value); }
    public SoldaFen.Contracts.SystemSettingsResponse? Settings { get => _settings; private set => Set(ref _settings, value); }
    public SoldaFen.Contracts.GuestAccessResponse? GuestAccess { get => _guestAccess; private set => Set(ref _guestAccess, value); }
    public string UserSearchDraft { get => _userSearchDraft; set => Set(ref _userSearchDraft, value); }
    /// <summary>
    /// A user with a null Id shows an empty UserId. ToggleUserAsync and ChangePermissionAsync treat
    /// such a user as the system owner and refuse it.
    /// </summary>
    public SoldaFen.Contracts.AdminUserResponse? SelectedUser { get => _selectedUser; set { if (Set(ref _selectedUser, value) && value is not null) Form.UserId = value.Id?.ToString() ?? ""; } }
    public SoldaFen.Contracts.NewsResponse? SelectedNews { get => _selectedNews; set { if(Set(ref _selectedNews,value)&&value is not null){Form.NewsTitle=value.Title;Form.NewsSummary=value.Summary;Form.NewsPublished=value.IsPublished;}}}
    public SoldaFen.Contracts.CategoryResponse? SelectedCategory { get => _selectedCategory; set { if(Set(ref _selectedCategory,value)&&value is not null) { Form.CategoryName=value.Name;Form.CategoryParentId=value.ParentId?.ToString()??"";Form.CategorySortOrder=value.SortOrder.ToString();Form.CategoryVisible=value.IsVisible;Form.CategoryContentType=value.ContentType; } } }
    /// <summary>
    /// _activeCandidate is cleared before Set whenever the ID differs, including changes to or from
    /// null. On a real change the prepared ZIP, the release list and the release selection are
    /// dropped. Form is refilled only for a non-null product, so deselecting keeps the typed
    /// fields.
    /// </summary>
    public SoldaFen.Contracts.ApplicationResponse? SelectedApplication { get => _selectedApplication; set { if (value?.Id != _selectedApplication?.Id) _activeCandidate = null; if (Set(ref _selectedApplication, value)) { _preparedPackagePath = null; Releases.Clear(); SelectedRelease = null; Raise(nameof(CanChooseProjectType));Raise(nameof(IsSoftwareProject)); if (value is not null) { Form.AppContentType=value.ContentType;Form.AppKey = value.AppKey; Form.AppName = value.Name; Form.AppShortDescription = value.ShortDescription; Form.AppDescription = value.Description; Form.AppCategoryId = value.CategoryId.ToString(); Form.AppVisible = value.IsVisible; Form.AppStatus = value.Status; Releases.Clear();SelectedRelease=null; } } } }
    /// <summary>
    /// Any change of release drops the prepared ZIP path, so a file hashed for one release is not
    /// uploaded to another.
    /// </summary>
    public SoldaFen.Contracts.ReleaseResponse? SelectedRelease { get => _selectedRelease; set { if (Set(ref _selectedRelease, value)) { _preparedPackagePath = null; if (value is not null) { Form.ReleaseVersion=value.Version;Form.ReleaseChannel=value.Channel;Form.LicenseMode=value.LicenseMode;Form.EntryExecutable=value.EntryExecutable;Form.PackageObjectKey=value.PackageObjectKey;Form.ReleaseSize=value.Size.ToString();Form.ReleaseSha256=value.Sha256;Form.MinLauncherVersion=value.MinLauncherVersion;Form.ReleaseNotes=value.ReleaseNotes; } } } }
    /// <summary>
    /// RewardMonths is cleared on each selection, so a reward typed for one feedback item is not
    /// carried to the next.
    /// </summary>
    public SoldaFen.Contracts.FeedbackResponse? SelectedFeedback { get => _selectedFeedback; set { if (Set(ref _selectedFeedback, value) && value is not null) { Form.FeedbackStatus = Math.Max(2, value.Status); Form.AdminComment = value.AdminComment ?? ""; Form.RewardMonths = ""; } } }
    public SoldaFen.Contracts.ReviewResponse? SelectedReview { get => _selectedReview; set => Set(ref _selectedReview, value); }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand LoadUserLedgerCommand { get; }
    public AsyncRelayCommand GrantCommand { get; }
    public AsyncRelayCommand ConfirmBankCommand { get; }
    public AsyncRelayCommand ToggleUserCommand { get; }
    public AsyncRelayCommand AppointAdminCommand { get; }
    public AsyncRelayCommand RevokeAdminCommand { get; }
    public AsyncRelayCommand SaveCategoryCommand { get; }
    public AsyncRelayCommand NewCategoryCommand { get; }
    public AsyncRelayCommand SaveApplicationCommand { get; }
    public AsyncRelayCommand UploadIconCommand { get; }
    public AsyncRelayCommand UploadCoverCommand { get; }
    public AsyncRelayCommand UploadScreenshotCommand { get; }
    public AsyncRelayCommand DeleteScreenshotCommand { get; }
    public AsyncRelayCommand NewApplicationCommand { get; }
    public AsyncRelayCommand LoadReleasesCommand { get; }
    public AsyncRelayCommand SaveReleaseCommand { get; }
    public AsyncRelayCommand PreparePackageCommand { get; }
    public AsyncRelayCommand ImportAppFolderManifestCommand { get; }
    /// <summary>
    /// Loads one descriptor chosen through the picker and applies it with the same checks as a
    /// scanned candidate. It does not go through HandoffAction, so the busy flag does not apply.
    /// </summary>
    private async Task ImportAppFolderManifestAsync() => await ExecuteAsync(async () =>
    {
        var path = _pickReleaseManifest();
        if (path is null) return;
        var candidate = await Task.Run(() => PackageHandoffArchive.ReadCandidate(path));
        await ApplyCandidateCoreAsync(candidate);
    }, "AppFolder descriptor loaded; save draft, then publish (no upload needed)");

    public AsyncRelayCommand NewReleaseCommand { get; }
    public AsyncRelayCommand UploadPackageCommand { get; }
    public AsyncRelayCommand PublishReleaseCommand { get; }
    public AsyncRelayCommand DisableReleaseCommand { get; }
    public AsyncRelayCommand RollbackReleaseCommand { get; }
    public AsyncRelayCommand ReviewFeedbackCommand { get; }
    public AsyncRelayCommand ToggleReviewCommand { get; }
    public AsyncRelayCommand SaveSettingsCommand { get; }
    public AsyncRelayCommand SaveGuestAccessCommand { get; }
    public AsyncRelayCommand SavePlatformModeCommand { get; }
    public AsyncRelayCommand VerifyPaymentCommand { get; }
    public AsyncRelayCommand SaveOverviewCommand { get; }
    public AsyncRelayCommand SaveNewsCommand { get; }
    public AsyncRelayCommand NewNewsCommand { get; }
    public AsyncRelayCommand SearchUsersCommand { get; }
    public AsyncRelayCommand NextUsersCommand { get; }
    public AsyncRelayCommand PreviousUsersCommand { get; }
    public AsyncRelayCommand NextPaymentsCommand { get; }
    public AsyncRelayCommand PreviousPaymentsCommand { get; }
    public AsyncRelayCommand NextFeedbackCommand { get; }
    public AsyncRelayCommand PreviousFeedbackCommand { get; }
    public AsyncRelayCommand NextReviewsCommand { get; }
    public AsyncRelayCommand PreviousReviewsCommand { get; }
    public AsyncRelayCommand NextAuditCommand { get; }
    public AsyncRelayCommand PreviousAuditCommand { get; }
    /// <summary>
    /// SuperAdmin is the only level treated as system owner here.
    /// </summary>
    public bool IsSuperAdmin => _permissionLevel == (int)SoldaFen.Domain.Enums.PermissionLevel.SuperAdmin;
    public string Status { get => _status; private set => Set(ref _status, value); }

    /// <summary>
    /// The ledger is loaded for the user ID typed in the form, which need not be the selected row.
    /// </summary>
    private async Task LoadUserLedgerAsync() => await ExecuteAsync(async () => Replace(Ledger, await _api.GetSubscriptionHistoryAsync(ParseUserId())), "Ledger loaded");
    private async Task LoadAuditAsync() => Replace(Audit, await _api.GetAdminAuditAsync(_auditSkip, 100));
    private Guid ParseUserId() => Guid.TryParse(Form.UserId, out var value) ? value : throw new ArgumentException("Select or enter a valid user ID.");
    /// <summary>
    /// Parses the months and builds a fingerprint from user, months and reason. The idempotency key
    /// stays the same while these are unchanged, so retrying after a failed call sends the same key
    /// and the result can report WasIdempotent.
    /// </summary>
    private async Task GrantAsync() => await ExecuteAsync(async () => {
        var userId=ParseUserId(); var months=int.Parse(Form.Months);
        var fingerprint=$"{userId:N}:{months}:{Form.Reason}";
        var key=PendingKey(ref _grantFingerprint,ref _grantKey,fingerprint);
        if(!Confirm(ClientLanguage.Format("Grant {0} subscription month(s) to {1}?",months,userId)))return;
        var result=await _api.GrantSubscriptionAsync(new(userId,months,key,Form.Reason));
        // Cleared after success so that the next identical grant is treated as a new grant with a
        // new key.
        _grantFingerprint="";
        // Set after the ledger reload, whose own status would otherwise replace it.
        await LoadUsersAsync();await LoadUserLedgerAsync();Dashboard=await _api.GetAdminDashboardAsync();
        Status=ClientLanguage.Text(result.WasIdempotent?"Grant already applied":"Subscription granted");
    }, "Subscription granted");
    /// <summary>
    /// The amount is parsed with the invariant culture, so "12.50" is read with a dot as the
    /// decimal mark. The fingerprint also covers currency, reference and reason.
    /// </summary>
    private async Task ConfirmBankAsync() => await ExecuteAsync(async () => {
        if (!IsPaymentSystemEnabled) throw new InvalidOperationException("Payment system is disabled.");
        var userId=ParseUserId(); var months=int.Parse(Form.Months); var amount=decimal.Parse(Form.Amount,CultureInfo.InvariantCulture);
        var fingerprint=$"{userId:N}:{months}:{amount}:{Form.Currency}:{Form.Reference}:{Form.Reason}";
        var key=PendingKey(ref _bankFingerprint,ref _bankKey,fingerprint);
        if(!Confirm(ClientLanguage.Format("Confirm bank transfer {0} {1} for {2}?",amount,Form.Currency,userId)))return;
        var result=await _api.ConfirmBankTransferAsync(new(userId,months,amount,Form.Currency,key,Form.Reference,Form.Reason));
        _bankFingerprint="";
        // Status can be set before the reloads here because LoadPaymentsAsync and LoadUsersAsync
        // do not touch Status.
        Status=ClientLanguage.Text(result.WasIdempotent?"Transfer already confirmed":"Bank transfer confirmed");
        await LoadPaymentsAsync();
        await LoadUsersAsync(); Dashboard=await _api.GetAdminDashboardAsync();
    }, "Bank transfer confirmed");
    /// <summary>Asks the question; a declined one leaves the status "Cancelled" instead of the success text.</summary>
    private bool Confirm(string question) { if (_dialogs.Confirm(question)) return true; Status = ClientLanguage.Text("Cancelled"); return false; }
    /// <summary>
    /// Issues a fresh key only when the fingerprint differs from the last pending one. For example,
    /// changing the months from 3 to 4 yields a new key, while repeating 3 returns the stored key.
    /// </summary>
    private static string PendingKey(ref string fingerprint, ref string key, string next) { if(fingerprint!=next){fingerprint=next;key=Guid.NewGuid().ToString("N");} return key; }
    /// <summary>
    /// Enables any user whose status is not Active and otherwise disables them. The reason typed in
    /// the form is sent with the change.
    /// </summary>
    private async Task ToggleUserAsync() => await ExecuteAsync(async () => { var user=SelectedUser??throw new ArgumentException("Select a user.");var id=user.Id??throw new InvalidOperationException("The system owner cannot be modified here.");var enable=user.Status!=(int)SoldaFen.Domain.Enums.UserStatus.Active;if(!Confirm(ClientLanguage.Text(enable?"Enable":"Disable")+" "+user.Username+"?"))return;await _api.SetUserStatusAsync(id,new(enable,Form.Reason));await LoadUsersAsync();await LoadAuditAsync(); }, "User status updated");
    /// <summary>
    /// The owner check runs before selection and confirmation, so other admins never see the
    /// prompt.
    /// </summary>
    private async Task ChangePermissionAsync(int permission) => await ExecuteAsync(async () => { if(!IsSuperAdmin)throw new UnauthorizedAccessException(ClientLanguage.Text("System owner required."));var user=SelectedUser??throw new ArgumentException("Select a user.");var id=user.Id??throw new InvalidOperationException("The system owner cannot be modified here.");if(!Confirm(ClientLanguage.Format("Set {0} permission to {1}?",user.Username,permission)))return;await _api.ChangePermissionAsync(id,new(permission));await LoadUsersAsync();await LoadAuditAsync(); }, "Permission updated");

    /// <summary>
    /// An empty parent ID makes a top-level category. A badly formatted parent GUID or sort order
    /// throws before any request is sent. Creation happens when no category is selected, and
    /// otherwise the selected one is updated.
    /// </summary>
    private async Task SaveCategoryAsync() => await ExecuteAsync(async () => { Guid? parent=string.IsNullOrWhiteSpace(Form.CategoryParentId)?null:Guid.Parse(Form.CategoryParentId);var request=new CategoryRequest(Form.CategoryName,parent,int.Parse(Form.CategorySortOrder),Form.CategoryVisible){ContentType=Form.CategoryContentType};if(SelectedCategory is null)await _api.CreateCategoryAsync(request);else await _api.UpdateCategoryAsync(SelectedCategory.Id,request);await LoadCatalogAsync(); }, "Category saved");
    private async Task SaveApplicationAsync() => await ExecuteAsync(async () => {
        var request=new ApplicationRequest(Form.AppKey,Form.AppName,Form.AppShortDescription,Form.AppDescription,Guid.Parse(Form.AppCategoryId),Form.AppVisible,Form.AppStatus){ContentType=Form.AppContentType};
        var saved=SelectedApplication is null?await _api.CreateApplicationAsync(request):await _api.UpdateApplicationAsync(SelectedApplication.Id,request);
        // The candidate is saved before the reload because reselecting a newly created product
        // changes the ID from null and clears it. It is restored only when the saved AppKey equals
        // the candidate's, compared case-sensitively.
        var candidate=_activeCandidate;
        await LoadCatalogAsync();SelectedApplication=Applications.FirstOrDefault(x=>x.Id==saved.Id);
        if(candidate is not null&&SelectedApplication?.AppKey==candidate.Release.AppKey)_activeCandidate=candidate;
        Dashboard=await _api.GetAdminDashboardAsync();
    }, "Application saved");
    private async Task UploadCatalogImageAsync(string kind)=>await ExecuteAsync(async()=>{var app=SelectedApplication??throw new ArgumentException("Select an application first.");var path=_pickImage();if(path is null)return;await _api.UploadCatalogImageAsync(app.Id,kind,path);await LoadCatalogAsync();await LoadAuditAsync();},"Catalog image uploaded");
    /// <summary>
    /// The index typed in the form is zero-based and is shown one-based in the prompt, so index 0
    /// reads as screenshot 1.
    /// </summary>
    private async Task DeleteScreenshotAsync()=>await ExecuteAsync(async()=>{var app=SelectedApplication??throw new ArgumentException("Select an application first.");var index=int.Parse(Form.ScreenshotIndex);if(!Confirm(ClientLanguage.Format("Delete screenshot {0} for {1}?",index+1,app.Name)))return;await _api.DeleteCatalogScreenshotAsync(app.Id,index);await LoadCatalogAsync();await LoadAuditAsync();},"Screenshot deleted");

    private async Task LoadReleasesAsync() => await ExecuteAsync(async () => { var app=RequireSoftware();await RefreshReleasesAsync(app.Id); }, "Releases loaded");
    private async Task SaveReleaseAsync() => await ExecuteAsync(async () => {
        var app=RequireSoftware();
        var request=new ReleaseRequest(Form.ReleaseVersion,Form.ReleaseChannel,Form.LicenseMode,Form.EntryExecutable,Form.PackageObjectKey,long.Parse(Form.ReleaseSize),Form.ReleaseSha256,Form.MinLauncherVersion,Form.ReleaseNotes);
        var saved=SelectedRelease is null?await _api.CreateReleaseAsync(app.Id,request):await _api.UpdateReleaseAsync(SelectedRelease.Id,request);
        // Reselecting the saved release after the reload clears the prepared path, so it is saved
        // here and restored afterward.
        var preparedPackagePath=_preparedPackagePath;
        await RefreshReleasesAsync(app.Id);SelectedRelease=Releases.FirstOrDefault(x=>x.Id==saved.Id);_preparedPackagePath=preparedPackagePath;
    }, "Release saved");

    /// <summary>
    /// Only ContentType 0 passes. The error message separates "nothing selected" from "showcase
    /// selected".
    /// </summary>
    private ApplicationResponse RequireSoftware()=>SelectedApplication is {ContentType:0} value?value:throw new ArgumentException(SelectedApplication is null?"Select an application first.":"Showcase projects do not support software releases, downloads or launch.");
    /// <summary>
    /// Version and entry path are required before the picker opens because the object key and the
    /// preflight check use them.
    /// </summary>
    private async Task PreparePackageAsync() => await ExecuteAsync(async () => {
        var app=RequireSoftware();
        if (string.IsNullOrWhiteSpace(Form.ReleaseVersion)) throw new ArgumentException("Enter a release version first.");
        if (string.IsNullOrWhiteSpace(Form.EntryExecutable)) throw new ArgumentException("Enter the executable path inside the ZIP first.");
        var path = _pickPackage();
        if (path is null) return;
        ReleasePackagePreflight.Validate(path, Form.EntryExecutable);
        await using var input=File.OpenRead(path);
        // The stream is hashed as lower-case hex. Its Length gives the size, so the size and the
        // hash describe the same file.
        var hash=Convert.ToHexString(await SHA256.HashDataAsync(input)).ToLowerInvariant();
        Form.ReleaseSize=input.Length.ToString();Form.ReleaseSha256=hash;
        // For example, AppKey "demo", channel 1 and version "2.0.0" give "releases/demo/1/2.0.0/"
        // followed by the hash and ".zip".
        Form.PackageObjectKey=$"releases/{app.AppKey}/{Form.ReleaseChannel}/{Form.ReleaseVersion}/{hash}.zip";
        _preparedPackagePath=path;
    }, "ZIP checked; size, SHA256 and object key filled");
    /// <summary>
    /// Uses the ZIP prepared for this release when there is one and otherwise asks for a file.
    /// </summary>
    private async Task UploadPackageAsync() => await ExecuteAsync(async () => { RequireSoftware();var release=SelectedRelease??throw new ArgumentException("Select a release.");var path=_preparedPackagePath??_pickPackage();if(path is null)return;await _api.UploadReleasePackageAsync(release.Id,path); }, "Release package uploaded");
    /// <summary>
    /// The action text goes to the server unchanged. Any action other than "publish" or "disable"
    /// gets the rolled-back success text.
    /// </summary>
    private async Task ChangeReleaseStatusAsync(string action) => await ExecuteAsync(async () => { RequireSoftware();var release=SelectedRelease??throw new ArgumentException("Select a release.");if(!Confirm(ClientLanguage.Format("{0} release {1}?",ClientLanguage.Text(action),release.Version)))return;await _api.ChangeReleaseStatusAsync(release.Id,action);await RefreshReleasesAsync(release.ApplicationId);await LoadAuditAsync();Dashboard=await _api.GetAdminDashboardAsync(); }, action switch { "publish"=>"Release published","disable"=>"Release disabled",_=>"Release rolled back" });
    /// <summary>
    /// Asks for confirmation only when a reward is entered. An empty reward box sends null.
    /// </summary>
    private async Task ReviewFeedbackAsync() => await ExecuteAsync(async () => { var feedback=SelectedFeedback??throw new ArgumentException("Select feedback.");int? reward=string.IsNullOrWhiteSpace(Form.RewardMonths)?null:int.Parse(Form.RewardMonths);if(reward.HasValue&&!Confirm(ClientLanguage.Format("Reward {0} month(s) for this feedback?",reward)))return;await _api.ReviewFeedbackAsync(feedback.Id,new(Form.FeedbackStatus,Form.AdminComment,reward));await LoadFeedbackAsync();await LoadAuditAsync();Dashboard=await _api.GetAdminDashboardAsync(); }, "Feedback reviewed");
    /// <summary>
    /// Sends the opposite of the review's current IsHidden flag, together with the reason from the
    /// form.
    /// </summary>
    private async Task ToggleReviewAsync() => await ExecuteAsync(async () => { var review=SelectedReview??throw new ArgumentException("Select a review.");await _api.SetReviewVisibilityAsync(review.Id,new(!review.IsHidden,Form.Reason));await LoadReviewsAsync();await LoadAuditAsync(); }, "Review visibility updated");
    /// <summary>
    /// RegistrationEnabled is sent as true for any non-zero mode index. The revision from the last
    /// loaded settings is sent as ExpectedRegistrationRevision.
    /// </summary>
    private async Task SaveSettingsAsync() => await ExecuteAsync(async () => { if(!IsSuperAdmin)throw new UnauthorizedAccessException(ClientLanguage.Text("System owner required."));if(!Confirm(ClientLanguage.Text("Save global system settings?")))return;Settings=await _api.UpdateAdminSettingsAsync(new(int.Parse(Form.GuestSessionMinutes),int.Parse(Form.DefaultSubscriptionMonths),int.Parse(Form.MinFeedbackRewardMonths),string.IsNullOrWhiteSpace(Form.MaxActiveDevices)?null:int.Parse(Form.MaxActiveDevices),Form.MinimumLauncherVersion,Form.RegistrationModeIndex!=0,Form.MaintenanceMode){ShowPublicReviews=Form.ShowPublicReviews,RegistrationMode=(PublicRegistrationMode)Form.RegistrationModeIndex,ExpectedRegistrationRevision=Settings?.RegistrationRevision});Form.ShowPublicReviews=Settings.ShowPublicReviews;await LoadAuditAsync(); }, "Settings saved");
    /// <summary>
    /// The current mode's Version goes with the request. After a decline or a failure the checkbox
    /// is reset to the mode the server reports, so it does not show an unsaved state.
    /// </summary>
    private async Task SavePlatformModeAsync()=>await ExecuteAsync(async()=>{
        if(!IsSuperAdmin||PlatformMode is null)throw new UnauthorizedAccessException(ClientLanguage.Text("System owner required."));
        if(string.IsNullOrWhiteSpace(Form.ModeReason))throw new InvalidOperationException(ClientLanguage.Text("A reason is required."));
        if(!Confirm(ClientLanguage.Text(Form.FreeMode?"Enable Free access and voluntary contributions? Subscription consumption will pause.":"Restore monthly subscriptions? Frozen subscription time will resume.")))
        {
            Form.FreeMode=PlatformMode.Mode=="Free";
            return;
        }
        try
        {
            PlatformMode=await _api.ChangePlatformModeAsync(new(Form.FreeMode,PlatformMode.Version,true,Form.ModeReason));
        }
        catch
        {
            // A failure of this refresh is ignored so that the original exception is the one
            // rethrown and shown.
            try { PlatformMode=await _api.GetPlatformModeAsync(); } catch { }
            Form.FreeMode=PlatformMode.Mode=="Free";
            throw;
        }
        Form.FreeMode=PlatformMode.Mode=="Free";
        await LoadAuditAsync();
    },"Settings saved");
    /// <summary>
    /// With no payment selected the method returns quietly and Status gets the success text. A
    /// reason is always required, and a reference only for the confirming and refunding statuses.
    /// </summary>
    private async Task VerifyPaymentAsync() => await ExecuteAsync(async () => { if(SelectedPayment is null)return;if(string.IsNullOrWhiteSpace(Form.Reason)||(Form.PaymentStatus is "Confirmed" or "Refunded"&&string.IsNullOrWhiteSpace(Form.Reference)))throw new InvalidOperationException(ClientLanguage.Text("A reason and verified payment/refund evidence are required."));if(!Confirm(ClientLanguage.Text("Confirm the selected order using the verified receipt or refund evidence?")))return;await _api.VerifyPaymentAsync(SelectedPayment.Id,new(Form.PaymentStatus,Form.Reference,Form.Reason));await LoadPaymentsAsync();await LoadUsersAsync();await LoadAuditAsync(); }, "Payment status updated");

    private async Task ExecuteAsync(Func<Task> action, string success)
    {
        // Every failure is shown only as its message in a dialog, and the status line reads
        // "Operation failed". A status that the action set itself, such as "Cancelled", stays.
        var working = ClientLanguage.Text("Working…");
        // Success text replaces Status only if Status still reads "Working…". A "Cancelled" from
        // Confirm, or a status set by a nested ExecuteAsync such as LoadUserLedgerAsync, therefore
        // stays.
        try { Status = working; await action(); if (Status == working) Status = ClientLanguage.Text(success); }
        catch (Exception ex) { Status = ClientLanguage.Text("Operation failed"); _dialogs.Error(ex.Message); }
    }

    /// <summary>
    /// Reselects the previous release by ID. A release that is gone leaves the selection null and
    /// clears the prepared ZIP path.
    /// </summary>
    private async Task RefreshReleasesAsync(Guid applicationId)
    {
        var selectedId = SelectedRelease?.Id;
        Replace(Releases, await _api.GetAdminReleasesAsync(applicationId));
        SelectedRelease = Releases.FirstOrDefault(x => x.Id == selectedId);
    }

    /// <summary>
    /// Walks the tree depth-first and yields each parent before its children. For example, A with
    /// children B and C, where B has child D, yields A, B, D, C.
    /// </summary>
    private static IEnumerable<CategoryResponse> Flatten(IEnumerable<CategoryResponse> values)
    {
        foreach (var item in values)
        {
            yield return item;
            foreach (var child in Flatten(item.Children)) yield return child;
        }
    }

    /// <summary>
    /// Clears the collection and adds the items one at a time, so bound lists see a reset followed
    /// by one add notice for each item.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IReadOnlyList<T> values)
    {
        target.Clear();
        foreach (var value in values) target.Add(value);
    }
}
