/*
 * Wraps the SoldaFen HTTP API in typed async methods for sign-in, catalog, reviews, feedback,
 * payments, admin settings and authenticator devices. Most public methods only build a relative
 * path and hand off to the private GetAsync, PostAsync, PutAsync or no-response helpers, while
 * uploads and binary downloads manage their own multipart or streamed content. Every request built
 * by CreateRequest reads shared session state: the bearer token set by LoginAsync or
 * StartGuestAsync and cleared by LogoutAsync, and the verification flag set by
 * GetCurrentUserAsync, which makes non-GET admin calls ask AuthenticatorChallengeProvider for a
 * device code. Non-success responses are turned into HttpRequestException by EnsureSuccessAsync,
 * and catalog media paths are made absolute against the HttpClient's BaseAddress.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using SoldaFen.Application.Services;
using SoldaFen.Common;
using SoldaFen.Contracts;

namespace SoldaFen.Client.Services;

/// <summary>
/// Session state lives in plain properties that later calls read through CreateRequest, so the
/// order matters: sign in or start a guest session, optionally call GetCurrentUserAsync, then make
/// the other calls.
/// </summary>
public sealed class SoldaFenApiClient
{
    // External QR URLs come from the API; never send access tokens to arbitrary hosts.
    private static readonly HttpClient ExternalQrClient = new(new HttpClientHandler
    {
        AllowAutoRedirect = false
    });

    /// <summary>
    /// CreateRequest copies DeviceId and Code into the X-SoldaFen-Device-Id and X-SoldaFen-Code
    /// headers of each guarded admin request.
    /// </summary>
    public sealed record AuthenticatorChallenge(Guid DeviceId, string Code);
    /// <summary>
    /// Sent as the JSON body of the begin call; the web serializer options write the property names
    /// in camelCase.
    /// </summary>
    public sealed record BeginAuthenticatorDeviceRequest(string Name, string GrantToken, Guid? ApprovalDeviceId, string? ApprovalCode);
    public sealed record BeginAuthenticatorDeviceResponse(Guid DeviceId, string Name, string Base32Secret, DateTimeOffset ExpiresAtUtc);
    public sealed record AuthenticatorDeviceResponse(Guid Id, string Name, DateTimeOffset CreatedAtUtc, DateTimeOffset? ConfirmedAtUtc, DateTimeOffset? RevokedAtUtc);
    public sealed record AdminGrantResponse(string GrantToken);

    /// <summary>
    /// Assigned only in the constructor. Its BaseAddress resolves every relative path in this class
    /// and is also exposed through Endpoint.
    /// </summary>
    private HttpClient _http;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching. These options are
    /// used for every JSON read and every JsonContent body built here.
    /// </summary>
    private readonly JsonSerializerOptions _json;

    /// <summary>
    /// The HttpClient needs a BaseAddress, because all request paths are relative and Absolute
    /// dereferences it. This class never disposes the client.
    /// </summary>
    public SoldaFenApiClient(HttpClient httpClient)
    {
        _http = httpClient;
        _json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    }

    /// <summary>
    /// CreateRequest sends this as a Bearer header whenever it is not blank. Before login or guest
    /// start, requests go out with no Authorization header.
    /// </summary>
    public string? AccessToken { get; private set; }
    /// <summary>
    /// Copied from the login response's MustChangePassword and reset by LogoutAsync;
    /// StartGuestAsync leaves it unchanged.
    /// </summary>
    public bool RequiresPasswordChange { get; private set; }
    /// <summary>
    /// Exposes the generic POST helper for any path, so callers get the same token handling and,
    /// for admin or superadmin paths, the same authenticator prompt.
    /// </summary>
    public Task<TResponse> AccountPostAsync<TRequest, TResponse>(string path, TRequest body, CancellationToken ct = default) => PostAsync<TRequest, TResponse>(path, body, ct);
    public Task<AccountProfileResponse> GetAccountProfileAsync(CancellationToken ct = default) => GetAsync<AccountProfileResponse>("api/account/profile", ct);
    /// <summary>
    /// The path is under api/superadmin/, but the call is a GET, so CreateRequest never asks for a
    /// device code here.
    /// </summary>
    public Task<AccountSecurityStatusResponse> GetAccountSecurityStatusAsync(CancellationToken ct = default) => GetAsync<AccountSecurityStatusResponse>("api/superadmin/accounts/security-status", ct);
    /// <summary>
    /// Invoked synchronously inside CreateRequest once per guarded request. Leaving it unset or
    /// returning null aborts the call with OperationCanceledException before anything is sent.
    /// </summary>
    public Func<AuthenticatorChallenge?>? AuthenticatorChallengeProvider { get; set; }
    /// <summary>
    /// Set only from GetCurrentUserAsync. Until that call succeeds it stays false, and no challenge
    /// headers are added.
    /// </summary>
    public bool ConsoleVerificationRequired { get; private set; }

    public Task<IReadOnlyList<AuthenticatorDeviceResponse>> GetAuthenticatorDevicesAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<AuthenticatorDeviceResponse>>("api/authenticator/devices", ct);
    public Task<BeginAuthenticatorDeviceResponse> BeginAuthenticatorDeviceAsync(BeginAuthenticatorDeviceRequest body, CancellationToken ct = default)
        => PostAsync<BeginAuthenticatorDeviceRequest, BeginAuthenticatorDeviceResponse>("api/authenticator/devices/begin", body, ct);
    /// <summary>
    /// The anonymous object is serialized as a JSON body with a single code property. The path is
    /// under api/authenticator/, so no challenge headers are added even though this is a POST. Any
    /// response body is ignored.
    /// </summary>
    public Task ConfirmAuthenticatorDeviceAsync(Guid id, string code, CancellationToken ct = default)
        => PostNoResponseAsync($"api/authenticator/devices/{id}/confirm", new { code }, ct);
    /// <summary>
    /// The approving device and its code travel in the JSON body as deviceId and code, not in the
    /// X-SoldaFen headers.
    /// </summary>
    public Task RevokeAuthenticatorDeviceAsync(Guid id, Guid approvalDeviceId, string code, CancellationToken ct = default)
        => PostNoResponseAsync($"api/authenticator/devices/{id}/revoke", new { deviceId = approvalDeviceId, code }, ct);
    /// <summary>
    /// The three anonymous properties become the JSON body fields userId, approvalDeviceId and
    /// code. The returned grant token is read from the response.
    /// </summary>
    public Task<AdminGrantResponse> InviteAdminDeviceAsync(Guid userId, Guid approvalDeviceId, string code, CancellationToken ct = default)
        => PostAsync<object, AdminGrantResponse>("api/authenticator/invite-admin", new { userId, approvalDeviceId, code }, ct);
    /// <summary>
    /// Posts straight through _http rather than CreateRequest, so neither a stale token nor
    /// challenge headers are attached. If the call fails, EnsureSuccessAsync throws before the
    /// token and flag are assigned, so the previous session values stay in place.
    /// </summary>
    public async Task<AuthResponse> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync("api/auth/login", new LoginRequest(username, password), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A literal JSON null body is rejected here rather than leaving AccessToken unset without
        // any error.
        var session = await response.Content.ReadFromJsonAsync<AuthResponse>(_json, cancellationToken)
            ?? throw new InvalidOperationException("Empty login response.");
        AccessToken = session.AccessToken;
        RequiresPasswordChange = session.MustChangePassword;
        return session;
    }

    /// <summary>
    /// Posts with no body and bypasses CreateRequest. On success the guest token replaces any
    /// existing AccessToken.
    /// </summary>
    public async Task<GuestSessionResponse> StartGuestAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsync("api/auth/guest", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var session = await response.Content.ReadFromJsonAsync<GuestSessionResponse>(_json, cancellationToken)
            ?? throw new InvalidOperationException("Empty guest response.");
        AccessToken = session.AccessToken;
        return session;
    }

    /// <summary>
    /// The audience=client query selects the client-facing category list; the admin variant below
    /// uses a separate admin path.
    /// </summary>
    public Task<IReadOnlyList<CategoryResponse>> GetCategoriesAsync(CancellationToken cancellationToken = default) => GetAsync<IReadOnlyList<CategoryResponse>>("api/catalog/categories?audience=client", cancellationToken);
    public Task<OverviewResponse> GetOverviewAsync(CancellationToken ct = default) => GetAsync<OverviewResponse>("api/overview", ct);
    public Task<AdminOverviewResponse> GetAdminOverviewAsync(CancellationToken ct = default) => GetAsync<AdminOverviewResponse>("api/admin/overview", ct);
    public Task<AdminOverviewResponse> UpdateOverviewAsync(UpdateOverviewRequest request, CancellationToken ct = default) => PutAsync<UpdateOverviewRequest, AdminOverviewResponse>("api/admin/overview", request, ct);
    public Task<NewsResponse> CreateNewsAsync(SaveNewsRequest request, CancellationToken ct = default) => PostAsync<SaveNewsRequest, NewsResponse>("api/admin/news", request, ct);
    public Task<NewsResponse> UpdateNewsAsync(Guid id, SaveNewsRequest request, CancellationToken ct = default) => PutAsync<SaveNewsRequest, NewsResponse>($"api/admin/news/{id}", request, ct);

    /// <summary>
    /// Each application is copied with absolute icon, cover and screenshot URLs. ToArray runs the
    /// projection once, so the returned list does not re-resolve URLs on each enumeration.
    /// </summary>
    public async Task<IReadOnlyList<ApplicationResponse>> GetApplicationsAsync(CancellationToken cancellationToken = default)
    {
        return (await GetAsync<IReadOnlyList<ApplicationResponse>>("api/catalog/applications?audience=client", cancellationToken))
            .Select(WithAbsoluteMediaUrls)
            .ToArray();
    }

    public Task<ReleaseManifestResponse> GetManifestAsync(Guid applicationId, CancellationToken cancellationToken = default)
        => GetAsync<ReleaseManifestResponse>($"api/catalog/applications/{applicationId}/manifest", cancellationToken);

    public Task<LaunchTicketResponse> CreateLaunchTicketAsync(string appId, CancellationToken cancellationToken = default)
        => PostAsync<LaunchTicketRequest, LaunchTicketResponse>("api/launch-tickets", new LaunchTicketRequest(appId), cancellationToken);

    public Task<ApplicationReviewsResponse> GetPublicReviewsAsync(Guid applicationId, CancellationToken cancellationToken = default)
        => GetAsync<ApplicationReviewsResponse>($"api/reviews/applications/{applicationId}/public", cancellationToken);

    public Task<IReadOnlyList<ReviewResponse>> GetMyReviewsAsync(CancellationToken cancellationToken = default)
        => GetAsync<IReadOnlyList<ReviewResponse>>("api/reviews/mine", cancellationToken);

    public Task<ReviewResponse> UpsertReviewAsync(Guid applicationId, UpsertReviewRequest request, CancellationToken cancellationToken = default)
        => PutAsync<UpsertReviewRequest, ReviewResponse>($"api/reviews/applications/{applicationId}/score", request, cancellationToken);

    public Task<FeedbackResponse> SubmitFeedbackAsync(SubmitFeedbackRequest request, CancellationToken cancellationToken = default)
        => PostAsync<SubmitFeedbackRequest, FeedbackResponse>("api/feedback", request, cancellationToken);

    public Task<IReadOnlyList<FeedbackResponse>> GetMyFeedbackAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<FeedbackResponse>>("api/feedback/mine", ct);

    /// <summary>
    /// Extension matching ignores case, so "Shot.JPG" becomes ".jpg" and is sent as image/jpeg. The
    /// file is opened before the extension is checked, so a missing file throws before an
    /// unsupported extension does. The path is not under api/admin/, so no device code is
    /// requested.
    /// </summary>
    public async Task<FeedbackAttachmentResponse> UploadFeedbackImageAsync(Guid feedbackId, string filePath, CancellationToken ct = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/feedback/{feedbackId}/attachments");
        using var form = new MultipartFormDataContent();
        await using var file = File.OpenRead(filePath);
        var content = new StreamContent(file);
        content.Headers.ContentType = new MediaTypeHeaderValue(
            Path.GetExtension(filePath).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".webp" => "image/webp",
                _ => throw new ArgumentException("Select a PNG, JPEG or WebP image.")
            });
        // The part is sent under the multipart field name "image", with only the file name and no
        // directory.
        form.Add(content, "image", Path.GetFileName(filePath));
        // Form, stream content and file are disposed by the using declarations after the response
        // has been fully read.
        request.Content = form; using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
        var value = await response.Content.ReadFromJsonAsync<FeedbackAttachmentResponse>(_json, ct);
        // A JSON null body becomes InvalidOperationException instead of a null result.
        return value ?? throw new InvalidOperationException("Empty attachment response.");
    }

    /// <summary>
    /// This is the only place that sets ConsoleVerificationRequired. The flag always reflects the
    /// latest successful call, so it must be called after login to turn on the challenge for admin
    /// writes.
    /// </summary>
    public async Task<CurrentUserResponse> GetCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        var user = await GetAsync<CurrentUserResponse>("api/auth/current", cancellationToken);
        ConsoleVerificationRequired = user.ConsoleVerificationRequired;
        return user;
    }

    public Task<PlatformModeResponse> GetPlatformModeAsync(CancellationToken ct = default) => GetAsync<PlatformModeResponse>("api/platform-mode", ct);
    public Task<PlatformModeResponse> ChangePlatformModeAsync(ChangePlatformModeRequest request, CancellationToken ct = default) => PutAsync<ChangePlatformModeRequest, PlatformModeResponse>("api/superadmin/platform-mode", request, ct);
    public Task<PaymentPageResponse> GetPaymentPageAsync(CancellationToken ct = default) => GetAsync<PaymentPageResponse>("api/payment-page", ct);
    public Task<EntitlementResponse> GetEntitlementAsync(CancellationToken ct = default) => GetAsync<EntitlementResponse>("api/entitlement", ct);
    public Task<DonationResponse> CreateDonationAsync(DonationCreateRequest request, CancellationToken ct = default) => PostAsync<DonationCreateRequest, DonationResponse>("api/payments/donations", request, ct);
    /// <summary>
    /// Unlike most methods here, the token parameter has no default and must be passed.
    /// </summary>
    public Task<IReadOnlyList<DonationResponse>> GetMyDonationsAsync(CancellationToken ct) => GetAsync<IReadOnlyList<DonationResponse>>("api/payments/donations/mine", ct);
    public Task<DonationHistorySettings> GetDonationHistorySettingsAsync(CancellationToken ct) => GetAsync<DonationHistorySettings>("api/admin/starlight/donation-history", ct);
    /// <summary>
    /// A PUT under api/admin/, so a device code is requested when verification is required.
    /// </summary>
    public Task<DonationHistorySettings> SaveDonationHistorySettingsAsync(DonationHistorySettings settings, CancellationToken ct) => PutAsync<DonationHistorySettings, DonationHistorySettings>("api/admin/starlight/donation-history", settings, ct);
    public Task<PaymentOrderResponse> CreateSubscriptionOrderAsync(SubscriptionOrderRequest request, CancellationToken ct = default) => PostAsync<SubscriptionOrderRequest, PaymentOrderResponse>("api/payments/subscriptions", request, ct);
    /// <summary>
    /// A PUT under api/admin/, so verifying a payment goes through the device-code challenge when
    /// it is required.
    /// </summary>
    public Task<PaymentOrderResponse> VerifyPaymentAsync(Guid id, DonationActionRequest request, CancellationToken ct = default) => PutAsync<DonationActionRequest, PaymentOrderResponse>($"api/admin/payments/{id}/verification", request, ct);
    public Task<AdminDashboardResponse> GetAdminDashboardAsync(CancellationToken ct = default) => GetAsync<AdminDashboardResponse>("api/admin/dashboard", ct);
    public Task<GuestAccessResponse> GetGuestAccessAsync(CancellationToken ct = default) => GetAsync<GuestAccessResponse>("api/admin/guest-access", ct);
    public Task<GuestAccessResponse> UpdateGuestAccessAsync(UpdateGuestAccessRequest request, CancellationToken ct = default) => PutAsync<UpdateGuestAccessRequest, GuestAccessResponse>("api/superadmin/guest-access", request, ct);
    /// <summary>
    /// A null search is sent as an empty search= value, and other text is percent-escaped ("a b"
    /// becomes "a%20b"). skip and take are passed through without checks. Because ct comes before
    /// search, callers must name search or pass ct.
    /// </summary>
    public Task<IReadOnlyList<AdminUserResponse>> GetAdminUsersAsync(int skip = 0, int take = 100, CancellationToken ct = default, string? search = null) => GetAsync<IReadOnlyList<AdminUserResponse>>($"api/admin/users?skip={skip}&take={take}&search={Uri.EscapeDataString(search ?? string.Empty)}", ct);
    public Task<IReadOnlyList<AdminPaymentResponse>> GetAdminPaymentsAsync(int skip = 0, int take = 100, CancellationToken ct = default) => GetAsync<IReadOnlyList<AdminPaymentResponse>>($"api/admin/payments?skip={skip}&take={take}", ct);
    public Task<IReadOnlyList<AdminAuditResponse>> GetAdminAuditAsync(int skip = 0, int take = 100, CancellationToken ct = default) => GetAsync<IReadOnlyList<AdminAuditResponse>>($"api/admin/audit?skip={skip}&take={take}", ct);

    public Task<IReadOnlyList<CategoryResponse>> GetAdminCategoriesAsync(CancellationToken ct = default) => GetAsync<IReadOnlyList<CategoryResponse>>("api/admin/catalog/categories", ct);

    /// <summary>
    /// Applies the same absolute-URL rewrite as the client list.
    /// </summary>
    public async Task<IReadOnlyList<ApplicationResponse>> GetAdminApplicationsAsync(CancellationToken ct = default)
    {
        var applications = await GetAsync<IReadOnlyList<ApplicationResponse>>("api/admin/catalog/applications", ct);
        return applications.Select(WithAbsoluteMediaUrls).ToArray();
    }

    /// <summary>
    /// The admin POST triggers the authenticator prompt inside CreateRequest before the file is
    /// opened, so a cancelled prompt never touches the file. kind goes into the path unescaped.
    /// Only PNG and JPEG are accepted here, not WebP.
    /// </summary>
    public async Task<ApplicationResponse> UploadCatalogImageAsync(Guid applicationId, string kind, string filePath, CancellationToken ct = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/admin/catalog/applications/{applicationId}/media/{kind}");
        using var form = new MultipartFormDataContent();
        await using var file = File.OpenRead(filePath);
        var content = new StreamContent(file);
        content.Headers.ContentType = new MediaTypeHeaderValue(
            Path.GetExtension(filePath).ToLowerInvariant() switch { ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", _ => throw new ArgumentException("Select a PNG or JPEG image.") });
        form.Add(content, "image", Path.GetFileName(filePath));
        request.Content = form;
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
        var value = await response.Content.ReadFromJsonAsync<ApplicationResponse>(_json, ct)
            ?? throw new InvalidOperationException("Empty application response.");
        return WithAbsoluteMediaUrls(value);
    }

    /// <summary>
    /// index is not range-checked here and is placed raw in the path. The server's updated
    /// application is returned with absolute media URLs.
    /// </summary>
    public async Task<ApplicationResponse> DeleteCatalogScreenshotAsync(Guid applicationId, int index, CancellationToken ct = default)
    {
        using var request = CreateRequest(HttpMethod.Delete, $"api/admin/catalog/applications/{applicationId}/media/screenshots/{index}");
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
        var value = await response.Content.ReadFromJsonAsync<ApplicationResponse>(_json, ct)
            ?? throw new InvalidOperationException("Empty application response.");
        return WithAbsoluteMediaUrls(value);
    }

    /// <summary>
    /// Checks that the bytes still match the handoff metadata before any request is built: the
    /// SHA-256 and length first, then the decoded width, height and format. A mismatch throws
    /// InvalidDataException without prompting for a device code.
    /// </summary>
    public async Task<ApplicationResponse> UploadHandoffImageAsync(Guid applicationId, HandoffMedia media, byte[] bytes, CancellationToken ct = default)
    {
        if (PackageHandoffArchive.Sha(bytes) != media.Sha256 || bytes.Length != media.Length) throw new InvalidDataException("Exchange image changed.");
        var info = PackageHandoffArchive.ImageInfo(bytes);
        if (info.Width != media.Width || info.Height != media.Height || info.Format != media.Format) throw new InvalidDataException("Exchange image changed.");
        // Maps the metadata role to the singular path segment, for example "Screenshot" becomes
        // "screenshot". Any other role is rejected.
        var kind = media.Role switch { "Icon" => "icon", "Cover" => "cover", "Screenshot" => "screenshot", _ => throw new InvalidDataException("Unknown image role.") };
        using var request = CreateRequest(HttpMethod.Post, $"api/admin/catalog/applications/{applicationId}/media/{kind}");
        using var form = new MultipartFormDataContent();
        using var content = new ByteArrayContent(bytes);
        // Format has already been matched against the decoded image. Only "png" maps to image/png,
        // and every other format is sent as image/jpeg.
        content.Headers.ContentType = new MediaTypeHeaderValue(media.Format == "png" ? "image/png" : "image/jpeg");
        // The uploaded file name is the last segment of the handoff's relative path.
        form.Add(content, "image", Path.GetFileName(media.RelativePath));
        request.Content = form;
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
        var value = await response.Content.ReadFromJsonAsync<ApplicationResponse>(_json, ct)
            ?? throw new InvalidOperationException("Empty application response.");
        return WithAbsoluteMediaUrls(value);
    }

    /// <summary>
    /// Downloads one catalog image into memory with a 5 MiB cap (5,242,880 bytes). Because
    /// &amp;&amp; binds tighter than ||, the guard rejects any unknown kind, and for "screenshot"
    /// it also rejects an index that is null, negative or 6 and above, so only 0 to 5 pass. An icon
    /// or cover call with an index still passes and gets the ?index= query. Headers-only completion
    /// keeps the body unbuffered so the cap below can apply.
    /// </summary>
    public async Task<byte[]> ReadAdminCatalogImageAsync(Guid id, string kind, int? index = null, CancellationToken ct = default)
    {
        if (kind is not ("icon" or "cover" or "screenshot") || kind == "screenshot" && index is null or < 0 or >= 6) throw new ArgumentException("Invalid image role/index."); using var request = CreateRequest(HttpMethod.Get, $"api/admin/catalog/applications/{id}/media/{kind}{(index is null ? "" : $"?index={index}")}"); using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // The Content-Length check rejects oversize replies early, and when the header is absent
        // the comparison with null is false. The streaming loop below enforces the cap either way.
        await EnsureSuccessAsync(response, ct); if (response.Content.Headers.ContentLength > 5_242_880) throw new InvalidDataException("Image exceeds 5 MiB."); await using var input = await response.Content.ReadAsStreamAsync(ct); byte[] buffer = new byte[65536]; using var output = new MemoryStream();
        // The running total is checked before each write. Eighty full 65,536-byte reads reach
        // exactly 5,242,880 bytes and pass, while one more byte throws.
        for (int read; (read = await input.ReadAsync(buffer, ct)) > 0;) { if (output.Length + read > 5_242_880) throw new InvalidDataException("Image exceeds 5 MiB."); await output.WriteAsync(buffer.AsMemory(0, read), ct); }
        // ImageInfo runs only for its check on the downloaded bytes; its result is discarded, and
        // anything it throws propagates to the caller.
        var bytes = output.ToArray(); PackageHandoffArchive.ImageInfo(bytes); return bytes;
    }

    public Task<IReadOnlyList<ReleaseResponse>> GetAdminReleasesAsync(Guid appId, CancellationToken ct = default) => GetAsync<IReadOnlyList<ReleaseResponse>>($"api/admin/catalog/applications/{appId}/releases", ct);
    public Task<IReadOnlyList<FeedbackResponse>> GetAdminFeedbackAsync(int skip = 0, int take = 100, CancellationToken ct = default) => GetAsync<IReadOnlyList<FeedbackResponse>>($"api/admin/feedback?skip={skip}&take={take}", ct);
    public Task<IReadOnlyList<ReviewResponse>> GetAdminReviewsAsync(int skip = 0, int take = 100, CancellationToken ct = default) => GetAsync<IReadOnlyList<ReviewResponse>>($"api/admin/reviews?skip={skip}&take={take}", ct);
    public Task<IReadOnlyList<SubscriptionLedgerResponse>> GetSubscriptionHistoryAsync(Guid userId, CancellationToken ct = default) => GetAsync<IReadOnlyList<SubscriptionLedgerResponse>>($"api/admin/subscriptions/{userId}/ledger", ct);
    public Task<SystemSettingsResponse> GetPublicSettingsAsync(CancellationToken ct = default) => GetAsync<SystemSettingsResponse>("api/settings", ct);
    public Task<SystemSettingsResponse> GetAdminSettingsAsync(CancellationToken ct = default) => GetAsync<SystemSettingsResponse>("api/admin/settings", ct);
    public Task<SubscriptionResponse> GrantSubscriptionAsync(ExtendSubscriptionRequest request, CancellationToken ct = default) => PostAsync<ExtendSubscriptionRequest, SubscriptionResponse>("api/admin/subscriptions/grant", request, ct);
    public Task<SubscriptionResponse> ConfirmBankTransferAsync(BankTransferConfirmRequest request, CancellationToken ct = default) => PostAsync<BankTransferConfirmRequest, SubscriptionResponse>("api/admin/payments/bank-transfer/confirm", request, ct);
    public Task<AdminUserResponse> SetUserStatusAsync(Guid userId, SetUserStatusRequest request, CancellationToken ct = default) => PutAsync<SetUserStatusRequest, AdminUserResponse>($"api/admin/users/{userId}/status", request, ct);
    /// <summary>
    /// Uses the no-response PUT, so the server's reply body is ignored. It is a superadmin write,
    /// so a device code is requested when verification is required.
    /// </summary>
    public Task ChangePermissionAsync(Guid userId, ChangePermissionRequest request, CancellationToken ct = default) => PutWithoutResponseAsync($"api/superadmin/users/{userId}/permission", request, ct);
    /// <summary>
    /// Returns the HttpClient's base address, or null if none was set.
    /// </summary>
    public Uri? Endpoint => _http.BaseAddress;

    public Task<StarlightPanelSettings> GetStarlightPanelAsync(CancellationToken ct) => GetAsync<StarlightPanelSettings>("api/starlight/panel", ct);
    public Task<StarlightPublicChannels> GetStarlightChannelsAsync(CancellationToken ct) => GetAsync<StarlightPublicChannels>("api/starlight/channels", ct);
    /// <summary>
    /// A superadmin GET, so no device code is requested; saving through the PUT below is
    /// challenged.
    /// </summary>
    public Task<StarlightAdminSettings> GetStarlightAdminAsync(CancellationToken ct) => GetAsync<StarlightAdminSettings>("api/superadmin/starlight", ct);
    public Task<StarlightAdminSettings> SaveStarlightAsync(StarlightSettingsRequest settings, CancellationToken ct) => PutAsync<StarlightSettingsRequest, StarlightAdminSettings>("api/superadmin/starlight", settings, ct);
    /// <summary>
    /// Uploads the raw file as the request body rather than as multipart, always labelled
    /// image/png. The file size is checked before CreateRequest runs, so a rejected file never
    /// triggers the device-code prompt.
    /// </summary>
    public async Task<StarlightAdminSettings> UploadStarlightQrAsync(string channel, long revision, string path, CancellationToken ct)
    {
        await using var source = File.OpenRead(path);
        // The size must be between 45 and 2,097,152 bytes inclusive: a 44-byte file is rejected,
        // and a file of exactly 2 MiB is accepted.
        if (source.Length is < 45 or > 2_097_152) throw new InvalidDataException("Select an original PNG QR image up to 2 MB.");
        using var request = CreateRequest(HttpMethod.Post, $"api/superadmin/starlight/qr/{channel}?revision={revision}");
        request.Content = new StreamContent(source);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        // Content-Length is set from the open file, so the body is sent with a known length
        // instead of chunked.
        request.Content.Headers.ContentLength = source.Length;
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
        return await response.Content.ReadFromJsonAsync<StarlightAdminSettings>(_json, ct) ?? throw new InvalidOperationException("Empty API response.");
    }
    /// <summary>
    /// Fetches a QR image by one of two routes. An absolute URL must use HTTPS, must not be
    /// loopback and must carry no user info, and it goes through ExternalQrClient. A relative path
    /// must start with "api/starlight/qr/" and contain no "..", and it goes through _http. In both
    /// cases the request is built here rather than by CreateRequest, so no Bearer token or
    /// challenge headers are sent.
    /// </summary>
    public async Task<byte[]> ReadStarlightQrAsync(string path, CancellationToken ct)
    {
        HttpClient client = _http;
        if (Uri.TryCreate(path, UriKind.Absolute, out var absolute))
        {
            // External QR URLs must not inherit this service client's handler lifetime/redirects.
            if (absolute.Scheme != Uri.UriSchemeHttps || absolute.IsLoopback || !string.IsNullOrEmpty(absolute.UserInfo)) throw new InvalidDataException("Invalid QR image address.");
            client = ExternalQrClient;
        }
        else if (!path.StartsWith("api/starlight/qr/", StringComparison.Ordinal) || path.Contains("..", StringComparison.Ordinal)) throw new InvalidDataException("Invalid QR image address.");
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        // The no-cache and no-store request directives ask caches not to reuse or keep a stored
        // copy, so a replaced QR image is fetched fresh.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await EnsureSuccessAsync(response, ct);
        // A missing Content-Type gives null, which fails the pattern and is rejected. A missing
        // Content-Length skips the size check here, and the loop below still enforces it.
        if (response.Content.Headers.ContentType?.MediaType is not ("image/png" or "image/jpeg") || response.Content.Headers.ContentLength > 2_097_152) throw new InvalidDataException("Invalid QR image response.");
        await using Stream body = await response.Content.ReadAsStreamAsync(ct); using MemoryStream result = new();
        // Reads in 16 KiB chunks and checks the running total before each write, so the result
        // never exceeds 2,097,152 bytes.
        byte[] buffer = new byte[16 * 1024]; int read; while ((read = await body.ReadAsync(buffer, ct)) != 0) { if (result.Length + read > 2_097_152) throw new InvalidDataException("QR image exceeds 2 MB."); result.Write(buffer,0,read); }
        return result.ToArray();
    }

    public Task<SystemSettingsResponse> UpdateAdminSettingsAsync(UpdateSystemSettingsRequest request, CancellationToken ct = default) => PutAsync<UpdateSystemSettingsRequest, SystemSettingsResponse>("api/superadmin/settings", request, ct);
    /// <summary>
    /// An admin PUT, so toggling showcase visibility is challenged when verification is required.
    /// </summary>
    public Task<SystemSettingsResponse> SetShowcaseVisibilityAsync(bool show, CancellationToken ct = default) => PutAsync<ShowcaseVisibilityRequest, SystemSettingsResponse>("api/admin/catalog/showcase-visibility", new ShowcaseVisibilityRequest(show), ct);
    /// <summary>
    /// An admin DELETE, so it is challenged when verification is required. Only the status is
    /// checked, and the body is ignored.
    /// </summary>
    public async Task DeleteApplicationAsync(Guid id, CancellationToken ct = default)
    {
        using var request = CreateRequest(HttpMethod.Delete, $"api/admin/catalog/applications/{id}");
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
    }

    /// <summary>
    /// Sends the file under the multipart field "page" without setting a part content type or
    /// checking the extension. The returned application gets absolute media URLs.
    /// </summary>
    public async Task<ApplicationResponse> UploadShowcaseAsync(Guid id, string path, CancellationToken ct = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/admin/catalog/applications/{id}/showcase");
        using var form = new MultipartFormDataContent();
        await using var file = File.OpenRead(path);
        form.Add(new StreamContent(file), "page", Path.GetFileName(path));
        request.Content = form;
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
        var uploaded = await response.Content.ReadFromJsonAsync<ApplicationResponse>(_json, ct);
        return WithAbsoluteMediaUrls(uploaded!);
    }

    /// <summary>
    /// admin selects the api/admin/ path; the call is a GET, so no device code is requested either
    /// way.
    /// </summary>
    public async Task<byte[]> GetShowcasePackageAsync(Guid id, bool admin = false, CancellationToken ct = default)
    {
        using var request = CreateRequest(HttpMethod.Get,
            $"api/{(admin ? "admin/" : "")}catalog/applications/{id}/showcase");
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await EnsureSuccessAsync(response, ct);
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        var chunk = new byte[81920];
        for (int read; (read = await input.ReadAsync(chunk, ct)) > 0;)
        {
            // There is no Content-Length precheck here, only this running total. 256 full
            // 81,920-byte chunks reach exactly 20,971,520 bytes and pass, and any further byte
            // throws.
            if (output.Length + read > 20_971_520)
                throw new InvalidDataException("Web page package exceeds 20 MB.");
            await output.WriteAsync(chunk.AsMemory(0, read), ct);
        }
        return output.ToArray();
    }

    public Task<CategoryResponse> CreateCategoryAsync(CategoryRequest request, CancellationToken ct = default) => PostAsync<CategoryRequest, CategoryResponse>("api/admin/catalog/categories", request, ct);
    public Task<CategoryResponse> UpdateCategoryAsync(Guid id, CategoryRequest request, CancellationToken ct = default) => PutAsync<CategoryRequest, CategoryResponse>($"api/admin/catalog/categories/{id}", request, ct);
    public Task<ApplicationResponse> CreateApplicationAsync(ApplicationRequest request, CancellationToken ct = default) => PostAsync<ApplicationRequest, ApplicationResponse>("api/admin/catalog/applications", request, ct);
    public Task<ApplicationResponse> UpdateApplicationAsync(Guid id, ApplicationRequest request, CancellationToken ct = default) => PutAsync<ApplicationRequest, ApplicationResponse>($"api/admin/catalog/applications/{id}", request, ct);
    public Task<ReleaseResponse> CreateReleaseAsync(Guid appId, ReleaseRequest request, CancellationToken ct = default) => PostAsync<ReleaseRequest, ReleaseResponse>($"api/admin/catalog/applications/{appId}/releases", request, ct);
    public Task<ReleaseResponse> UpdateReleaseAsync(Guid id, ReleaseRequest request, CancellationToken ct = default) => PutAsync<ReleaseRequest, ReleaseResponse>($"api/admin/catalog/releases/{id}", request, ct);
    /// <summary>
    /// action is inserted raw as the last path segment, and the POST carries no body. It is under
    /// api/admin/, so it is challenged when verification is required.
    /// </summary>
    public Task<ReleaseResponse> ChangeReleaseStatusAsync(Guid id, string action, CancellationToken ct = default) => PostEmptyAsync<ReleaseResponse>($"api/admin/catalog/releases/{id}/{action}", ct);
    public Task<FeedbackResponse> ReviewFeedbackAsync(Guid id, ReviewFeedbackRequest request, CancellationToken ct = default) => PutAsync<ReviewFeedbackRequest, FeedbackResponse>($"api/admin/feedback/{id}/review", request, ct);
    public Task<ReviewResponse> SetReviewVisibilityAsync(Guid id, SetReviewVisibilityRequest request, CancellationToken ct = default) => PutAsync<SetReviewVisibilityRequest, ReviewResponse>($"api/admin/reviews/{id}/visibility", request, ct);

    /// <summary>
    /// Streams the file under the multipart field "package" with no content type set. The response
    /// body is ignored, and only success is checked.
    /// </summary>
    public async Task UploadReleasePackageAsync(Guid releaseId, string filePath, CancellationToken ct = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/admin/catalog/releases/{releaseId}/package");
        using var form = new MultipartFormDataContent();
        await using var stream = File.OpenRead(filePath);
        using var content = new StreamContent(stream);
        form.Add(content, "package", Path.GetFileName(filePath));
        request.Content = form;
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
    }

    /// <summary>
    /// Returns a copy of the record with media paths resolved against BaseAddress. A null icon or
    /// cover stays null, and every screenshot entry is resolved and assumed non-null.
    /// </summary>
    private ApplicationResponse WithAbsoluteMediaUrls(ApplicationResponse app) => app with
    {
        IconUrl = Absolute(app.IconUrl),
        CoverUrl = Absolute(app.CoverUrl),
        ScreenshotUrls = app.ScreenshotUrls.Select(path => Absolute(path)!).ToArray()
    };

    private string? Absolute(string? path) => path is null ? null : new Uri(_http.BaseAddress!, path).AbsoluteUri;

    /// <summary>
    /// The password flag is cleared even when no token exists. With a token, the token is cleared
    /// in finally, so a failed or rejected logout still ends the local session while the exception
    /// still reaches the caller. ConsoleVerificationRequired is left as it was.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        RequiresPasswordChange = false;
        if (string.IsNullOrWhiteSpace(AccessToken)) return;
        try
        {
            using var request = CreateRequest(HttpMethod.Post, "api/auth/logout");
            using var response = await _http.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
        }
        finally { AccessToken = null; }
    }

    /// <summary>
    /// Returns the live response with only headers read, so the caller can stream the package body.
    /// On a non-success status EnsureSuccessAsync always throws, and the finally disposes the
    /// response first, so the return is reached only on success.
    /// </summary>
    public async Task<HttpResponseMessage> OpenPackageAsync(Guid releaseId, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, $"api/releases/{releaseId}/download");
        var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            try { await EnsureSuccessAsync(response, cancellationToken); }
            finally { response.Dispose(); }
        }
        return response; // caller owns streaming and disposal
    }

    /// <summary>
    /// Uses the default completion option, so the whole body is buffered before deserializing. A
    /// JSON null becomes InvalidOperationException, which means callers never receive null,
    /// including for lists.
    /// </summary>
    private async Task<T> GetAsync<T>(string uri, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Get, uri);
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<T>(_json, cancellationToken)
            ?? throw new InvalidOperationException("Empty API response.");
    }

    /// <summary>
    /// The body is serialized with the same web options used for reading responses.
    /// </summary>
    private async Task<TResponse> PostAsync<TRequest, TResponse>(string uri, TRequest body, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Post, uri);
        request.Content = JsonContent.Create(body, options: _json);
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<TResponse>(_json, cancellationToken)
            ?? throw new InvalidOperationException("Empty API response.");
    }

    private async Task<TResponse> PutAsync<TRequest, TResponse>(string uri, TRequest body, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Put, uri);
        request.Content = JsonContent.Create(body, options: _json);
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<TResponse>(_json, cancellationToken)
            ?? throw new InvalidOperationException("Empty API response.");
    }

    /// <summary>
    /// Same as PutAsync but ignores any response body, so endpoints that reply with no content do
    /// not fail deserialization.
    /// </summary>
    private async Task PutWithoutResponseAsync<TRequest>(string uri, TRequest body, CancellationToken ct)
    {
        using var request = CreateRequest(HttpMethod.Put, uri);
        request.Content = JsonContent.Create(body, options: _json);
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
    }

    /// <summary>
    /// Sends a POST with no content but still expects and deserializes a JSON reply.
    /// </summary>
    private async Task<TResponse> PostEmptyAsync<TResponse>(string uri, CancellationToken ct)
    {
        using var request = CreateRequest(HttpMethod.Post, uri);
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
        return await response.Content.ReadFromJsonAsync<TResponse>(_json, ct)
            ?? throw new InvalidOperationException("Empty API response.");
    }

    /// <summary>
    /// Takes object so anonymous bodies can be passed; JsonContent serializes the runtime
    /// properties of the value passed in.
    /// </summary>
    private async Task PostNoResponseAsync(string uri, object body, CancellationToken ct)
    {
        using var request = CreateRequest(HttpMethod.Post, uri);
        request.Content = JsonContent.Create(body, options: _json);
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
    }

    /// <summary>
    /// Every call except login, guest start and QR reads builds its request here. A device code is
    /// requested only when all three conditions hold: the verification flag is set, the method is
    /// not GET, and the path starts with api/admin/ or api/superadmin/, ignoring case. For example,
    /// PUT "api/superadmin/settings" prompts, while GET "api/admin/settings" and POST
    /// "api/authenticator/invite-admin" do not.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string uri)
    {
        var request = new HttpRequestMessage(method, uri);
        if (!string.IsNullOrWhiteSpace(AccessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        if (ConsoleVerificationRequired && method != HttpMethod.Get)
        {
            if (uri.StartsWith("api/admin/", StringComparison.OrdinalIgnoreCase)
                || uri.StartsWith("api/superadmin/", StringComparison.OrdinalIgnoreCase))
            {
                // The provider is called once per guarded request, so a retried call prompts
                // again.
                var assertion = AuthenticatorChallengeProvider?.Invoke()
                    ?? throw new OperationCanceledException("动态码验证已取消或未配置。");
                request.Headers.Add("X-SoldaFen-Device-Id", assertion.DeviceId.ToString());
                // Each guarded request gets a new operation id, even when the same device code is
                // reused.
                request.Headers.Add("X-SoldaFen-Operation-Id", Guid.NewGuid().ToString());
                request.Headers.Add("X-SoldaFen-Code", assertion.Code);
            }
        }
        return request;
    }

    /// <summary>
    /// Returns silently on 2xx. Otherwise it reads the body as text and, if it parses as JSON with
    /// a string "title", uses that as the message: a 400 body {"title":"Code expired"} yields "Code
    /// expired". An empty or non-JSON body throws JsonException, which is swallowed, so the generic
    /// message is used instead.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        var payload = await response.Content.ReadAsStringAsync(cancellationToken);
        var message = "SoldaFen is unavailable. Try again later.";
        try
        {
            using var document = JsonDocument.Parse(payload);
            if (document.RootElement.TryGetProperty("title", out var title))
                message = title.GetString() ?? message;
        }
        catch (JsonException) { }
        // The message is passed through UiLanguage.Text for the current client language, and the
        // HTTP status is attached so callers can branch on StatusCode.
        throw new HttpRequestException(UiLanguage.Text(message, ClientLanguage.Current), null, response.StatusCode);
    }
}
