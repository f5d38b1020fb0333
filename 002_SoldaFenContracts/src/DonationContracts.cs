/*
 * Immutable records carrying donation requests and responses plus panel, bank-detail and
 * QR-channel settings; they hold data only and are compared by value.
 */
namespace SoldaFen.Contracts;

public sealed record DonationCreateRequest(
    string      Currency,
    decimal     Amount,
    string      IdempotencyKey,
    bool        Consent,
    string      TermsVersion,
    long        ModeVersion,
    int         Provider);

/// <summary>
/// Every field is nullable, so a caller may send any subset of them.
/// </summary>
public sealed record DonationActionRequest(
    string? Status,
    string? Evidence,
    string? Reason);

public sealed record DonationResponse(
    Guid       Id,
    string     Currency,
    decimal    Amount,
    string     Status,
    string     TermsVersion,
    DateTimeOffset? ConsentAtUtc);

/// <summary>
/// All flags default to true, so a parameterless instance turns every option on.
/// </summary>
public sealed record StarlightPanelSettings(
    bool Enabled = true,
    bool DefaultExpanded = true,
    bool AllowCollapse = true,
    bool RememberLocalState = true);

public sealed record StarlightBankDetails(
    string Recipient = "",
    string Bank = "",
    string Account = "",
    string Branch = "",
    string Note = "",
    bool IsTest = false);

public sealed record StarlightQrChannel(
    string ImageUrl,
    string Recipient,
    DateTimeOffset? UpdatedAtUtc);
