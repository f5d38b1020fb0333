/*
 * Drives the client's main window. It holds the session (signed-in user or guest), the catalog
 * navigation tree, the selected application with its release manifest and local install state, and
 * the review and feedback forms, all exposed as bindable properties and relay commands. LoginAsync
 * or StartGuestAsync marks the session as started and then calls LoadCatalogAsync. That method
 * refreshes the user's entitlement, rebuilds navigation and the overview lists, and reselects the
 * previous application if it still exists. SelectAsync then loads install state, manifest, reviews
 * and feedback for one node. A shared selection counter goes up on each selection and on logout,
 * and async steps compare against it so they drop results that belong to an earlier selection.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using SoldaFen.Application.Abstractions;
using SoldaFen.Client.Services;
using SoldaFen.Common;
using SoldaFen.Contracts;

namespace SoldaFen.Client.ViewModels;

public sealed class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Category keys that get translated. CategoryNavigationName maps a server name given as a key,
    /// or as its zh-CN or ja-JP text, to the current language. Any other name passes through
    /// unchanged.
    /// </summary>
    private static readonly string[] StandardCategories =
    [
        "Professional", "Creative & Design", "Development", "Utilities", "Games & Interactive"
    ];
    private readonly SoldaFenApiClient _api;
    private readonly IReleasePackageInstaller _installer;
    private readonly IDialogService _dialogs;
    private readonly string _dataRoot;
    /// <summary>
    /// Returns a file path for a feedback image, or null when the user cancels. The constructor
    /// defaults it to always return null, which makes the upload command end without doing
    /// anything.
    /// </summary>
    private readonly Func<string?> _pickImage;
    /// <summary>
    /// Optional picker for the parent folder, used only on a first install. If it returns null the
    /// install is abandoned. If the delegate is absent, the installer receives a null parent.
    /// </summary>
    private readonly Func<string?>? _chooseInstallParent;
    /// <summary>
    /// True while an install or delete runs. The Install, Launch and Delete can-execute checks read
    /// it, so no other change to the installation can start meanwhile.
    /// </summary>
    private bool _changingInstallation;
    private bool _isSessionStarted;
    private DateTimeOffset? _guestExpiry;
    private EntitlementResponse? _entitlement;
    private bool _isAdmin;
    private bool _isOwner;
    private bool _canUseSubscriptionSoftware;
    private bool _isBusy;
    private ApplicationResponse? _selectedApplication;
    private ReleaseManifestResponse? _selectedManifest;
    private InstalledReleaseState? _installed;
    /// <summary>
    /// Incremented on every selection change and on logout. Async methods capture it and compare it
    /// after each await, so a late response for a previously selected app never overwrites the
    /// current state.
    /// </summary>
    private long _selectionVersion;
    private int _reviewRating;
    private bool _showPublicReviews;
    private FeedbackResponse? _selectedFeedback;
    private string _language = ClientLanguage.Current;
    private string _accountText = "Not signed in";
    private string _subscriptionText = "Browse only";
    private string _status = "Ready";
    private int _permissionLevel = (int)SoldaFen.Domain.Enums.PermissionLevel.Guest;
    private bool _isGuest = true;
    private bool _isOverviewSelected = true;
    private string _overviewDescription = string.Empty;
    private string _feedbackTitle = string.Empty;
    private string _feedbackContent = string.Empty;
    private string _reviewContent = string.Empty;
    /// <summary>
    /// Idempotency key for the next feedback submission. It is renewed when the title or content
    /// changes or another app is selected. A retry of an unchanged draft therefore reuses the key,
    /// while an edited draft gets a new one.
    /// </summary>
    private string _pendingFeedbackKey = Guid.NewGuid().ToString("N");

    public ObservableCollection<NavigationNode> Navigation { get; } = [];
    public ObservableCollection<ReviewResponse> Reviews { get; } = [];
    public ObservableCollection<NewsResponse> LatestNews { get; } = [];
    public ObservableCollection<OverviewSoftwareCard> PublishedApplications { get; } = [];
    public ObservableCollection<FeedbackResponse> MyFeedback { get; } = [];
    /// <summary>
    /// Score choices 1 to 10. A ReviewRating of 0 means unrated and keeps the Save command
    /// disabled.
    /// </summary>
    public IReadOnlyList<int> ReviewRatings { get; } = [.. Enumerable.Range(1, 10)];

    public ShellViewModel(SoldaFenApiClient api, IReleasePackageInstaller installer, IDialogService dialogs,
        string dataRoot, Func<string?>? pickImage = null, Func<string?>? chooseInstallParent = null)
    {
        _api = api; _installer = installer; _dialogs = dialogs; _dataRoot = dataRoot;
        _pickImage = pickImage ?? (() => null); _chooseInstallParent = chooseInstallParent;
        // Install requires an available manifest and subscription access. Delete below has no
        // subscription check, so uninstalling still works after access has lapsed.
        InstallCommand = new AsyncRelayCommand(InstallAsync, () => !_changingInstallation && HasSelectedApplication && SelectedManifest?.IsAvailable == true && CanUseSubscriptionSoftware);
        LaunchCommand = new AsyncRelayCommand(LaunchAsync, () => !_changingInstallation && HasSelectedApplication && Installed is not null && CanUseSubscriptionSoftware);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => !_changingInstallation && HasSelectedApplication && Installed is not null);
        RefreshCommand = new AsyncRelayCommand(RefreshCatalogAsync, () => IsSessionStarted);
        LogoutCommand = new AsyncRelayCommand(LogoutAsync, () => IsSessionStarted);
        SubmitFeedbackCommand = new AsyncRelayCommand(SubmitFeedbackAsync, () => !IsGuest && HasSelectedApplication && CanUseSubscriptionSoftware);
        // The ReviewRating and ReviewContent setters raise this command's can-execute change, so
        // this predicate is re-checked as the form is filled in.
        SaveReviewCommand = new AsyncRelayCommand(SaveReviewAsync, () => !IsGuest && HasSelectedApplication && CanUseSubscriptionSoftware && ReviewRating > 0 && !string.IsNullOrWhiteSpace(ReviewContent));
        UploadFeedbackImageCommand = new AsyncRelayCommand(UploadFeedbackImageAsync, () => !IsGuest && SelectedFeedback is not null && CanUseSubscriptionSoftware);
        // The field defaults are English literals, so they are replaced with localized text for
        // the current language right away.
        RefreshLocalizedSessionText();
    }
    public string Language
    {
        get => _language;
        set
        {
            // Compares after normalizing, so an input that normalizes to the current language
            // changes nothing and skips the refresh below.
            var normalized = UiLanguage.Normalize(value);
            if (!Set(ref _language, normalized)) return;
            ClientLanguage.Set(normalized);
            RefreshNavigationLabels(Navigation);
            // Cards are constructed again after ClientLanguage.Set instead of being kept. The
            // array snapshot lets the collection be cleared and then refilled from the same
            // applications.
            var cards = PublishedApplications.ToArray();
            PublishedApplications.Clear();
            foreach (var card in cards)
                PublishedApplications.Add(new OverviewSoftwareCard(card.Application));
            // These properties are computed from ClientLanguage, so their bindings must be told to
            // re-read them.
            Raise(nameof(OverviewDescription));
            Raise(nameof(InstallButtonText)); Raise(nameof(ReleaseAvailabilityText));
            Raise(nameof(InstalledVersionText)); Raise(nameof(ReleaseNotesText));
            RefreshLocalizedSessionText();
        }
    }

    /// <summary>
    /// Rebuilds the account, subscription and status texts from stored session state for three
    /// cases: no session, guest, or signed-in user. For a signed-in user, AccountText is replaced
    /// only for the owner. Otherwise the username set at sign-in stays, since usernames are not
    /// translated.
    /// </summary>
    private void RefreshLocalizedSessionText()
    {
        if (!IsSessionStarted)
        {
            AccountText = ClientLanguage.Text("Not signed in");
            SubscriptionText = ClientLanguage.Text("Browse only");
            Status = ClientLanguage.Text("Ready");
            return;
        }
        if (IsGuest)
        {
            AccountText = ClientLanguage.Text("Guest");
            // With an expiry, the text is a localized label, a middle dot, and the local time in
            // short "g" format. Without an expiry, only the label is shown.
            SubscriptionText = _guestExpiry is { } expiry ? $"{ClientLanguage.Text(CanUseSubscriptionSoftware ? "Guest trial until" : "Guest session")} · {expiry.LocalDateTime:g}" : ClientLanguage.Text("Guest session");
            Status = ClientLanguage.Text("Ready");
            return;
        }
        if (_isOwner) AccountText = ClientLanguage.Text("System owner");
        SubscriptionText = EntitlementText.Format(_entitlement, ClientLanguage.Current);
        Status = ClientLanguage.Text("Ready");
    }

    public bool ShowPublicReviews
    {
        get => _showPublicReviews;
        private set => Set(ref _showPublicReviews, value);
    }

    /// <summary>
    /// Mean score with one decimal. For example, scores 7 and 8 give "7.5 / 10". An empty list
    /// shows a dash instead of averaging nothing.
    /// </summary>
    public string AverageReviewScore
        => Reviews.Count == 0 ? "—" : $"{Reviews.Average(r => r.ScoreOutOfTen):0.0} / 10";

    public IReadOnlyList<GallerySlot> GallerySlots
    {
        get
        {
            // No selection, or a null screenshot list, counts as zero screenshots, so the gallery
            // shows three empty slots.
            var shots = SelectedApplication?.ScreenshotUrls ?? [];
            // Up to MaxScreenshots (10) screenshots, padded with empty slots to at least 3. For
            // example, 1 URL gives 1 image and 2 blanks, and 12 URLs give 10 images.
            return [.. shots.Take(SoldaFen.Domain.Entities.SoftwareApplication.MaxScreenshots).Select(url => new GallerySlot(url)), .. Enumerable.Repeat(new GallerySlot(null), Math.Max(0, 3 - shots.Count))];
        }
    }

    /// <summary>
    /// These are computed, so whoever changes LatestNews or PublishedApplications must raise them
    /// by hand, as LoadCatalogAsync does.
    /// </summary>
    public bool HasNews => LatestNews.Count > 0;
    public bool HasPublishedApplications => PublishedApplications.Count > 0;

    public bool IsOverviewSelected { get => _isOverviewSelected; private set => Set(ref _isOverviewSelected, value); }

    public string OverviewDescription
    {
        // A blank or whitespace server description falls back to a built-in localized sentence, so
        // the overview text is never empty.
        get => string.IsNullOrWhiteSpace(_overviewDescription) ? ClientLanguage.Text("SoldaFen brings published software together in one place.") : _overviewDescription;
        private set { if (Set(ref _overviewDescription, value)) Raise(nameof(OverviewDescription)); }
    }

    public FeedbackResponse? SelectedFeedback
    {
        get => _selectedFeedback;
        set { if (Set(ref _selectedFeedback, value)) UploadFeedbackImageCommand.RaiseCanExecuteChanged(); }
    }

    public string FeedbackTitle
    {
        get => _feedbackTitle;
        // Any edit to the draft invalidates the pending idempotency key. SubmitFeedbackAsync uses
        // this to tell whether the draft changed while a request was in flight.
        set { if (Set(ref _feedbackTitle, value)) _pendingFeedbackKey = Guid.NewGuid().ToString("N"); }
    }

    public string FeedbackContent
    {
        get => _feedbackContent;
        set { if (Set(ref _feedbackContent, value)) _pendingFeedbackKey = Guid.NewGuid().ToString("N"); }
    }

    public string ReviewContent
    {
        get => _reviewContent;
        set
        {
            if (Set(ref _reviewContent, value))
                SaveReviewCommand.RaiseCanExecuteChanged();
        }
    }

    public int ReviewRating
    {
        get => _reviewRating;
        set
        {
            if (Set(ref _reviewRating, value)) SaveReviewCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Starting or ending a session is the only thing that enables or disables Refresh and Logout.
    /// </summary>
    public bool IsSessionStarted
    {
        get => _isSessionStarted;
        private set
        {
            if (!Set(ref _isSessionStarted, value)) return;
            RefreshCommand.RaiseCanExecuteChanged();
            LogoutCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsAdmin { get => _isAdmin; private set => Set(ref _isAdmin, value); }
    public int PermissionLevel { get => _permissionLevel; private set => Set(ref _permissionLevel, value); }
    /// <summary>
    /// Guest status gates feedback, review and image upload, so every command's availability is
    /// re-checked when it changes.
    /// </summary>
    public bool IsGuest { get => _isGuest; private set { if (Set(ref _isGuest, value)) RefreshCommands(); } }
    public bool CanUseSubscriptionSoftware
    {
        get => _canUseSubscriptionSoftware;
        private set { if (Set(ref _canUseSubscriptionSoftware, value)) RefreshCommands(); }
    }
    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }
    public string AccountText { get => _accountText; private set => Set(ref _accountText, value); }
    public string SubscriptionText { get => _subscriptionText; private set => Set(ref _subscriptionText, value); }
    public string Status { get => _status; private set => Set(ref _status, value); }
    /// <summary>
    /// Besides its own value, a change updates the Software/Showcase flags, the gallery, and
    /// command availability.
    /// </summary>
    public ApplicationResponse? SelectedApplication
    {
        get => _selectedApplication;
        private set { if (Set(ref _selectedApplication, value)) { Raise(nameof(HasSelectedApplication)); Raise(nameof(IsShowcaseSelected)); Raise(nameof(GallerySlots)); RefreshCommands(); } }
    }
    /// <summary>
    /// True only for Software content. A Showcase item leaves every install-related command
    /// disabled.
    /// </summary>
    public bool HasSelectedApplication => SelectedApplication?.ContentType == (int)SoldaFen.Domain.Enums.ContentType.Software;
    public bool IsShowcaseSelected => SelectedApplication?.ContentType == (int)SoldaFen.Domain.Enums.ContentType.Showcase;
    public SoldaFenApiClient Api => _api;
    public ReleaseManifestResponse? SelectedManifest
    {
        get => _selectedManifest;
        private set { if (Set(ref _selectedManifest, value)) { RefreshCommands(); Raise(nameof(ReleaseNotesText)); } }
    }
    public InstalledReleaseState? Installed
    {
        get => _installed;
        private set { if (Set(ref _installed, value)) { RefreshCommands(); Raise(nameof(InstalledVersionText)); } }
    }
    public string InstalledVersionText => Installed?.Version ?? ClientLanguage.Text("Not installed");
    public string ReleaseNotesText => SelectedManifest?.ReleaseNotes ?? ClientLanguage.Text("No published release.");
    /// <summary>
    /// No install shows "Install". An installed version that differs from the manifest shows
    /// "Update", for example 1.2 installed against a 1.3 manifest. The same version, or no manifest
    /// loaded, shows "Reinstall".
    /// </summary>
    public string InstallButtonText => Installed is null ? ClientLanguage.Text("Install") : SelectedManifest is not null && Installed.Version != SelectedManifest.Version ? ClientLanguage.Text("Update") : ClientLanguage.Text("Reinstall");
    public string ReleaseAvailabilityText => ClientLanguage.Text(SelectedManifest?.IsAvailable == true ? "Available for download" : "Unavailable for download");
    public AsyncRelayCommand InstallCommand { get; }
    public AsyncRelayCommand LaunchCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand LogoutCommand { get; }
    public AsyncRelayCommand SubmitFeedbackCommand { get; }
    public AsyncRelayCommand SaveReviewCommand { get; }
    public AsyncRelayCommand UploadFeedbackImageCommand { get; }

    /// <summary>
    /// If the server demands a password change, this stops before any session state is touched, so
    /// no session starts. Otherwise it sets the role flags and starts the session, and any
    /// exception ends in a status message plus an error dialog instead of propagating.
    /// </summary>
    public async Task LoginAsync(string username, string password)
    {
        try
        {
            Status = ClientLanguage.Text("Signing in");
            var response = await _api.LoginAsync(username, password);
            if (response.MustChangePassword) { Status = ClientLanguage.Text("Change your initial password before continuing."); return; }
            IsGuest = false;
            PermissionLevel = response.PermissionLevel;
            // Admin and SuperAdmin both count as admin. Only SuperAdmin marks the system owner.
            IsAdmin = response.PermissionLevel is (int)SoldaFen.Domain.Enums.PermissionLevel.Admin or (int)SoldaFen.Domain.Enums.PermissionLevel.SuperAdmin;
            _isOwner = response.PermissionLevel == (int)SoldaFen.Domain.Enums.PermissionLevel.SuperAdmin;
            AccountText = _isOwner ? ClientLanguage.Text("System owner") : response.Username;
            // Software access starts off here. Only RefreshCurrentUserAsync grants it, and
            // LoadCatalogAsync calls that method first.
            CanUseSubscriptionSoftware = false;
            _entitlement = null;
            SubscriptionText = ClientLanguage.Text("Ready");
            // Must come before LoadCatalogAsync, because RefreshCurrentUserAsync returns
            // immediately when no session has started.
            IsSessionStarted = true;
            await LoadCatalogAsync();
        }
        catch (Exception error) { Status = ClientLanguage.Text("Sign in failed"); _dialogs.Error(error.Message); }
    }
    /// <summary>
    /// RefreshCatalogAsync also calls this for guests, so refreshing as a guest requests a new
    /// guest session from the API and replaces the stored expiry.
    /// </summary>
    public async Task StartGuestAsync()
    {
        try
        {
            var response = await _api.StartGuestAsync();
            IsGuest = true; PermissionLevel = (int)SoldaFen.Domain.Enums.PermissionLevel.Guest; IsAdmin = false; _isOwner = false;
            AccountText = ClientLanguage.Text("Guest");
            CanUseSubscriptionSoftware = false;
            _guestExpiry = response.ExpiresAtUtc;
            SubscriptionText = $"{ClientLanguage.Text(CanUseSubscriptionSoftware ? "Guest trial until" : "Guest session")} · {response.ExpiresAtUtc.LocalDateTime:g}";
            IsSessionStarted = true;
            await LoadCatalogAsync();
        }
        catch (Exception error) { Status = ClientLanguage.Text("Guest session failed"); _dialogs.Error(error.Message); }
    }
    /// <summary>
    /// Does nothing without a session. A guest without an access token loses the expiry text. A
    /// guest with a token triggers a server query, but guest software access stays off. For a
    /// signed-in user, a failed query revokes access and rethrows. A server reply that says guest
    /// causes a logout. Otherwise roles and entitlement are refreshed.
    /// </summary>
    public async Task RefreshCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        if (!IsSessionStarted) return;
        if (IsGuest)
        {
            if (_api.AccessToken is null)
            {
                CanUseSubscriptionSoftware = false;
                _guestExpiry = null;
                SubscriptionText = ClientLanguage.Text("Guest session");
                return;
            }
            var guest = await _api.GetCurrentUserAsync(cancellationToken);
            CanUseSubscriptionSoftware = false;
            _guestExpiry = CanUseSubscriptionSoftware ? guest.SubscriptionExpiresAtUtc : null;
            SubscriptionText = _guestExpiry is { } expiry ? $"{ClientLanguage.Text(CanUseSubscriptionSoftware ? "Guest trial until" : "Guest session")} · {expiry.LocalDateTime:g}" : ClientLanguage.Text("Guest session");
            return;
        }
        CurrentUserResponse current;
        try { current = await _api.GetCurrentUserAsync(cancellationToken); }
        catch { CanUseSubscriptionSoftware = false; throw; }
        // The server no longer recognizes a signed-in user, so the local session is torn down
        // entirely.
        if (current.IsGuest) { await LogoutAsync(); return; }
        IsAdmin = current.PermissionLevel is (int)SoldaFen.Domain.Enums.PermissionLevel.Admin or (int)SoldaFen.Domain.Enums.PermissionLevel.SuperAdmin;
        PermissionLevel = current.PermissionLevel;
        _isOwner = current.PermissionLevel == (int)SoldaFen.Domain.Enums.PermissionLevel.SuperAdmin;
        AccountText = _isOwner ? ClientLanguage.Text("System owner") : current.Username ?? ClientLanguage.Text("Unknown user");
        _entitlement = current.Entitlement;
        // Only an explicit true grants access. A null entitlement means no access.
        CanUseSubscriptionSoftware = current.Entitlement?.CanUseHubSoftware == true;
        SubscriptionText = EntitlementText.Format(_entitlement, ClientLanguage.Current);
    }
    /// <summary>
    /// An overview node clears the selection. A node with no application is ignored. Otherwise the
    /// forms are reset, and then install state, manifest, public reviews, the user's own review and
    /// feedback are loaded in that order. The counter is re-checked after each await.
    /// </summary>
    public async Task SelectAsync(NavigationNode? node)
    {
        if (node?.IsOverview == true) { _selectionVersion++; SelectedApplication = null; SelectedManifest = null; Installed = null; IsOverviewSelected = true; Status = ClientLanguage.Text("Hub overview"); return; }
        if (node?.Application is null) return;
        var selectionVersion = ++_selectionVersion;
        IsOverviewSelected = false;
        SelectedApplication = node.Application;
        // A new app starts a new draft, so feedback for it never reuses the previous app's key.
        _pendingFeedbackKey = Guid.NewGuid().ToString("N");
        ShowPublicReviews = false;
        Reviews.Clear();
        Raise(nameof(AverageReviewScore));
        // Clearing the forms first stops a previous app's draft from carrying over. A ReviewRating
        // of 0 keeps Save disabled until a score is chosen.
        MyFeedback.Clear(); SelectedFeedback = null; FeedbackTitle = string.Empty; FeedbackContent = string.Empty; ReviewContent = string.Empty; ReviewRating = 0;
        RefreshCommands();
        SelectedManifest = null;
        Installed = null;
        Raise(nameof(ReleaseAvailabilityText));
        Raise(nameof(InstallButtonText));
        // Showcase items stop here, after the reset, and never query the installer or the manifest
        // endpoint.
        if (node.Application.ContentType != (int)SoldaFen.Domain.Enums.ContentType.Software) { Status = ClientLanguage.Text("Showcase only - no download or launch"); return; }
        Status = ClientLanguage.Text("Loading") + " " + node.Name;
        try
        {
            // Local install state is applied before the manifest is fetched, so the installed
            // version shows even if the manifest request fails.
            var installed = await _installer.GetCurrentAsync(node.Application.AppKey, _dataRoot);
            if (selectionVersion != _selectionVersion) return;
            Installed = installed;
            Raise(nameof(InstallButtonText));
            var manifest = await _api.GetManifestAsync(node.Application.Id);
            if (selectionVersion != _selectionVersion) return;
            SelectedManifest = manifest;
            Raise(nameof(ReleaseAvailabilityText));
            Status = ClientLanguage.Text(manifest.IsAvailable ? "Ready" : "Release package unavailable");
        }
        catch (Exception error) { if (selectionVersion == _selectionVersion) { Status = error.Message; Raise(nameof(ReleaseAvailabilityText)); } }
        // Public reviews have their own try block, so an install or manifest error doesn't block
        // them, and their failure doesn't stop the own-review and feedback step.
        try { await LoadPublicReviewsAsync(node.Application.Id, selectionVersion); }
        catch (Exception error) { if (selectionVersion == _selectionVersion) Status = ClientLanguage.Text("Reviews unavailable") + ": " + error.Message; }
        if (selectionVersion != _selectionVersion) return;
        try
        {
            // The user's own review is fetched only with software access. Their feedback is
            // fetched for any signed-in user.
            if (!IsGuest && CanUseSubscriptionSoftware)
            {
                // All of the user's reviews are fetched and filtered here by application id. The
                // first match fills the form.
                var myReview = (await _api.GetMyReviewsAsync()).FirstOrDefault(x => x.ApplicationId == node.Application.Id);
                if (selectionVersion != _selectionVersion) return;
                if (myReview is not null)
                {
                    ReviewRating = myReview.ScoreOutOfTen;
                    ReviewContent = myReview.Content;
                }
            }
            if (!IsGuest)
            {
                var feedback = await _api.GetMyFeedbackAsync();
                if (selectionVersion != _selectionVersion) return;
                foreach (var item in feedback.Where(x => x.ApplicationId == node.Application.Id)) MyFeedback.Add(item);
            }
        }
        catch (Exception error) { if (selectionVersion == _selectionVersion) Status = ClientLanguage.Text("Reviews unavailable") + ": " + error.Message; }
    }
    /// <summary>
    /// Replaces Reviews and the visibility flag unless the selection has moved on. Exceptions are
    /// left for the caller to handle.
    /// </summary>
    private async Task LoadPublicReviewsAsync(Guid applicationId, long selectionVersion)
    {
        var publicReviews = await _api.GetPublicReviewsAsync(applicationId);
        if (selectionVersion != _selectionVersion) return;
        Reviews.Clear();
        foreach (var item in publicReviews.Reviews) Reviews.Add(item);
        Raise(nameof(AverageReviewScore));
        // The list is filled even when the server reports the reviews as not visible.
        // ShowPublicReviews alone decides whether they are displayed.
        ShowPublicReviews = publicReviews.IsVisible;
    }
    /// <summary>
    /// Refreshes the user first, so the entitlement is set before SelectAsync decides whether to
    /// fetch the own review. Categories, applications and the overview are then fetched one after
    /// another, and navigation is rebuilt with the overview node first, followed by one tree per
    /// returned top-level category.
    /// </summary>
    private async Task LoadCatalogAsync()
    {
        try
        {
            IsBusy = true; Status = ClientLanguage.Text("Loading catalog");
            await RefreshCurrentUserAsync();
            var categories = await _api.GetCategoriesAsync();
            var apps = await _api.GetApplicationsAsync();
            var overview = await _api.GetOverviewAsync();
            Navigation.Clear();
            Navigation.Add(new(ClientLanguage.Text("Hub overview"), null, true));
            foreach (var category in categories) Navigation.Add(BuildCategory(category, apps));
            OverviewDescription = overview.Description;
            LatestNews.Clear();
            foreach (var item in overview.News) LatestNews.Add(item);
            PublishedApplications.Clear();
            foreach (var item in apps) PublishedApplications.Add(new(item));
            Raise(nameof(HasNews));
            Raise(nameof(HasPublishedApplications));
            // The previous selection is matched by id in the fresh list and selected again, so its
            // details reload. If it has disappeared, the selection is cleared.
            var selected = apps.FirstOrDefault(x => x.Id == SelectedApplication?.Id);
            if (selected is not null) await SelectAsync(new(selected.Name, selected, false));
            else if (SelectedApplication is not null) { SelectedApplication = null; SelectedManifest = null; Installed = null; Raise(nameof(ReleaseAvailabilityText)); }
            if (selected is null) IsOverviewSelected = true;
            Status = $"{apps.Count} {ClientLanguage.Text("applications")}";
        }
        catch (Exception error) { Status = ClientLanguage.Text("Catalog unavailable"); _dialogs.Error(error.Message); }
        finally { IsBusy = false; }
    }
    public Task RefreshCatalogAsync() => IsGuest ? StartGuestAsync() : LoadCatalogAsync();

    /// <summary>
    /// Walks the whole tree recursively and relabels each node by kind: an application, the
    /// overview node, or a category, which is translated again from SourceName.
    /// </summary>
    private static void RefreshNavigationLabels(IEnumerable<NavigationNode> nodes)
    {
        foreach (var node in nodes)
        {
            node.Name = node.Application is not null ? ApplicationNavigationName(node.Application)
                : node.IsOverview ? ClientLanguage.Text("Hub overview") : CategoryNavigationName(node.SourceName);
            RefreshNavigationLabels(node.Children);
        }
    }

    /// <summary>
    /// For example, a Showcase app "Editor" becomes "Editor (Showcase)" in the current language,
    /// and a Software app without a download gets the unavailable suffix instead.
    /// </summary>
    private static string ApplicationNavigationName(ApplicationResponse app)
        => app.ContentType == (int)SoldaFen.Domain.Enums.ContentType.Showcase ? $"{app.Name} ({ClientLanguage.Text("Showcase")})"
            : app.IsDownloadAvailable ? app.Name : $"{app.Name} ({ClientLanguage.Text("Unavailable for download")})";

    /// <summary>
    /// A name matches when it equals a key or that key's zh-CN or ja-JP text. The matched key is
    /// then translated into the current language. An unmatched name goes through
    /// ClientLanguage.Text unchanged.
    /// </summary>
    private static string CategoryNavigationName(string name)
        => ClientLanguage.Text(StandardCategories.FirstOrDefault(key => name == key || name == UiLanguage.Text(key, "zh-CN") || name == UiLanguage.Text(key, "ja-JP")) ?? name);

    /// <summary>
    /// Subcategories are added first, then the applications whose CategoryId equals this category's
    /// id. An application whose category is not in the returned tree gets no navigation node,
    /// though it still appears in PublishedApplications.
    /// </summary>
    private static NavigationNode BuildCategory(CategoryResponse category, IReadOnlyList<ApplicationResponse> apps)
    {
        var node = new NavigationNode(category.Name, null, false) { Name = CategoryNavigationName(category.Name) };
        foreach (var child in category.Children) node.Children.Add(BuildCategory(child, apps));
        foreach (var app in apps.Where(x => x.CategoryId == category.Id)) node.Children.Add(new(ApplicationNavigationName(app), app, false));
        return node;
    }
    /// <summary>
    /// Guests are re-checked against the server first. Then the launcher version is checked, a
    /// parent folder is chosen only on a first install, and the package stream is handed to the
    /// installer with progress mapped to localized status text. The selection counter guards every
    /// UI update.
    /// </summary>
    private async Task InstallAsync()
    {
        if (!HasSelectedApplication || SelectedManifest is not { } manifest) return;
        var selectionVersion = _selectionVersion;
        SetInstallationBusy(true);
        try
        {
            if (IsGuest)
            {
                await RefreshCurrentUserAsync();
                if (!CanUseSubscriptionSoftware) throw new InvalidOperationException(ClientLanguage.Text("Guest software access has expired."));
            }
            // The assembly version is compared with the manifest's minimum. For example, assembly
            // 1.4 against MinLauncherVersion "1.5" throws. An unparsable minimum skips the check,
            // and an assembly without a version counts as 1.0.
            var version = typeof(ShellViewModel).Assembly.GetName().Version ?? new Version(1, 0);
            if (Version.TryParse(manifest.MinLauncherVersion, out var minimum) && version < minimum) throw new InvalidOperationException($"Launcher {manifest.MinLauncherVersion} or newer is required.");
            string? installParent = null;
            if (Installed is null && _chooseInstallParent is not null)
            {
                installParent = _chooseInstallParent();
                // Cancelling the folder picker returns quietly. The finally block still clears the
                // busy state.
                if (installParent is null) return;
            }
            // If the selection changed during the earlier awaits, the download is not started for
            // an app the user has left.
            if (selectionVersion != _selectionVersion) return;
            Status = ClientLanguage.Text("Downloading");
            using var response = await _api.OpenPackageAsync(manifest.ReleaseId);
            await using var stream = await response.Content.ReadAsStreamAsync();
            // Progress messages arriving after the user has switched apps are dropped, so they
            // don't overwrite the new app's status.
            var progress = new Progress<string>(value => { if (selectionVersion == _selectionVersion) Status = ClientLanguage.Text(value); });
            var installed = await _installer.InstallAsync(manifest, stream, _dataRoot, progress, default, installParent);
            if (selectionVersion == _selectionVersion) { Installed = installed; Raise(nameof(InstallButtonText)); Status = ClientLanguage.Text("Installed") + " " + installed.Version; }
        }
        catch (Exception error) { Status = ClientLanguage.Text("Install failed; current version preserved"); _dialogs.Error(error.Message); }
        finally { SetInstallationBusy(false); }
    }
    /// <summary>
    /// Guests are re-checked first. Then the entry executable is resolved and must exist on disk
    /// before a launch ticket is requested. The process starts in the executable's own folder, with
    /// the ticket passed as "--ticket" followed by its value.
    /// </summary>
    private async Task LaunchAsync()
    {
        if (!HasSelectedApplication || Installed is not { } installed || SelectedApplication is not { } application) return;
        try
        {
            if (IsGuest) { await RefreshCurrentUserAsync(); if (!CanUseSubscriptionSoftware) throw new InvalidOperationException(ClientLanguage.Text("Guest software access has expired.")); }
            var executable = _installer.ResolveEntryExecutable(installed, _dataRoot);
            if (!File.Exists(executable)) throw new FileNotFoundException("Installed entry executable is missing.", executable);
            Status = ClientLanguage.Text("Requesting launch authorization");
            var ticket = await _api.CreateLaunchTicketAsync(application.AppKey);
            // ArgumentList passes the ticket as a separate argument, so its characters need no
            // manual quoting.
            Process.Start(new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(executable),
                ArgumentList = { "--ticket", ticket.Ticket }
            });
            Status = ClientLanguage.Text("Started") + " " + application.Name;
        }
        catch (Exception error) { Status = ClientLanguage.Text("Launch failed"); _dialogs.Error(error.Message); }
    }
    /// <summary>
    /// The confirmation shows the package directory. When none is recorded, it shows the default
    /// dataRoot/apps/AppId, for example "D:\Data\apps\abc" for dataRoot "D:\Data". Deletion itself
    /// goes through the installer by AppKey.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (SelectedApplication is not { } app || Installed is not { } installed) return;
        var directory = installed.PackageDirectory ?? Path.Combine(_dataRoot, "apps", installed.AppId);
        if (!_dialogs.Confirm(ClientLanguage.Format("Uninstall {0} from this location?{1}{2}", app.Name, Environment.NewLine, directory))) return;
        var selectionVersion = _selectionVersion;
        SetInstallationBusy(true);
        try
        {
            await _installer.DeleteApplicationAsync(app.AppKey, _dataRoot);
            if (selectionVersion == _selectionVersion) { Installed = null; Raise(nameof(InstallButtonText)); Status = ClientLanguage.Text("Application removed"); }
        }
        catch (Exception error) { Status = ClientLanguage.Text("Delete failed"); _dialogs.Error(error.Message); }
        finally { SetInstallationBusy(false); }
    }

    /// <summary>
    /// Sets both the internal guard and the visible busy flag, then re-checks commands so Install,
    /// Launch and Delete reflect the new guard.
    /// </summary>
    private void SetInstallationBusy(bool value)
    {
        _changingInstallation = value;
        IsBusy = value;
        RefreshCommands();
    }

    /// <summary>
    /// The app id, key, title and content are captured before the await. After success, the result
    /// is applied and the form cleared only if the selection and key are both unchanged. If the
    /// user edited the draft meanwhile, the key has changed, so the new text is not wiped.
    /// </summary>
    private async Task SubmitFeedbackAsync()
    {
        if (SelectedApplication is null) return;
        var selectionVersion = _selectionVersion;
        var applicationId = SelectedApplication.Id;
        var idempotencyKey = _pendingFeedbackKey;
        var title = FeedbackTitle; var content = FeedbackContent;
        try
        {
            // The reported version is the manifest's, then the installed one, and "unknown" when
            // neither is loaded.
            var version = SelectedManifest?.Version ?? Installed?.Version ?? "unknown";
            var response = await _api.SubmitFeedbackAsync(new SubmitFeedbackRequest(applicationId, version, title, content, idempotencyKey));
            if (selectionVersion == _selectionVersion && _pendingFeedbackKey == idempotencyKey)
            {
                MyFeedback.Insert(0, response); SelectedFeedback = response;
                FeedbackTitle = string.Empty; FeedbackContent = string.Empty;
                Status = ClientLanguage.Text("Feedback submitted");
            }
        }
        catch (Exception error) { if (selectionVersion == _selectionVersion) { Status = ClientLanguage.Text("Feedback failed"); _dialogs.Error(error.Message); } }
    }

    /// <summary>
    /// After the upload, all of the user's feedback is reloaded and filtered to the current app.
    /// The same item is then reselected by id, so the new image appears. The selection becomes null
    /// if that item is no longer returned.
    /// </summary>
    private async Task UploadFeedbackImageAsync()
    {
        if (SelectedFeedback is not { } feedback) return;
        var path = _pickImage();
        if (path is null) return;
        var selectionVersion = _selectionVersion;
        try
        {
            await _api.UploadFeedbackImageAsync(feedback.Id, path);
            if (selectionVersion != _selectionVersion) return;
            var refreshed = await _api.GetMyFeedbackAsync();
            if (selectionVersion != _selectionVersion) return;
            MyFeedback.Clear();
            foreach (var item in refreshed.Where(x => x.ApplicationId == SelectedApplication?.Id))
                MyFeedback.Add(item);
            SelectedFeedback = MyFeedback.FirstOrDefault(x => x.Id == feedback.Id);
            Status = ClientLanguage.Text("Image attached");
        }
        catch (Exception error) { if (selectionVersion == _selectionVersion) { Status = ClientLanguage.Text("Image upload failed"); _dialogs.Error(error.Message); } }
    }

    private async Task SaveReviewAsync()
    {
        if (SelectedApplication is null) return;
        var selectionVersion = _selectionVersion;
        var applicationId = SelectedApplication.Id;
        try
        {
            // The score is sent with an explicit scale of 10, matching the 1-to-10 choices in
            // ReviewRatings.
            await _api.UpsertReviewAsync(applicationId, new UpsertReviewRequest(ReviewRating, ReviewContent) { RatingScale = 10 });
            if (selectionVersion != _selectionVersion) return;
            Status = ClientLanguage.Text("Review saved");
            // A failure to reload reviews after a successful save only hides the public list. It
            // shows no error dialog, since the review itself was saved.
            try { await LoadPublicReviewsAsync(applicationId, selectionVersion); }
            catch (Exception) { if (selectionVersion == _selectionVersion) ShowPublicReviews = false; }
        }
        catch (Exception error) { if (selectionVersion == _selectionVersion) { Status = ClientLanguage.Text("Review failed"); _dialogs.Error(error.Message); } }
    }
    /// <summary>
    /// Public entry point for signing out. It also resets the local session state.
    /// </summary>
    public Task SignOutAsync() => LogoutAsync();
    private async Task LogoutAsync()
    {
        // The counter is bumped before anything else, so any in-flight selection, install or
        // feedback task drops its results.
        _selectionVersion++;
        // Server logout errors are ignored, so the local session is cleared even when the server
        // can't be reached.
        try { await _api.LogoutAsync(); } catch { }
        Navigation.Clear();
        LatestNews.Clear();
        PublishedApplications.Clear();
        Reviews.Clear();
        MyFeedback.Clear();
        SelectedFeedback = null;
        SelectedApplication = null;
        SelectedManifest = null;
        Installed = null;
        IsOverviewSelected = true;
        IsAdmin = false;
        PermissionLevel = (int)SoldaFen.Domain.Enums.PermissionLevel.Guest;
        IsGuest = true;
        _isOwner = false;
        CanUseSubscriptionSoftware = false;
        // Ending the session disables Refresh and Logout through this property's setter.
        IsSessionStarted = false;
        _entitlement = null;
        _guestExpiry = null;
        AccountText = ClientLanguage.Text("Not signed in");
        SubscriptionText = ClientLanguage.Text("Browse only");
        Status = ClientLanguage.Text("Signed out");
    }
    /// <summary>
    /// Re-checks every command except Logout, whose availability changes only through
    /// IsSessionStarted.
    /// </summary>
    private void RefreshCommands()
    {
        InstallCommand.RaiseCanExecuteChanged(); LaunchCommand.RaiseCanExecuteChanged();
        DeleteCommand.RaiseCanExecuteChanged(); RefreshCommand.RaiseCanExecuteChanged();
        SubmitFeedbackCommand?.RaiseCanExecuteChanged(); SaveReviewCommand?.RaiseCanExecuteChanged();
        UploadFeedbackImageCommand?.RaiseCanExecuteChanged();
    }
}
