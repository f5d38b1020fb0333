/*
 * Drives a payment page that loads its configuration and the user's entitlement through the API
 * client, lists the payment channels for the active currency, and creates either a donation or a
 * subscription order. RefreshAsync has to succeed first, because CreateAsync does nothing until
 * CanCreate sees a loaded, non-placeholder page, availability and a selected channel. The order id
 * and a random request key are shared state. Changing currency, amount, months or channel, or
 * loading a new platform version, clears the order and issues a new key, which hides the QR image
 * again unless the page is a placeholder.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using SoldaFen.Client.Services;
using SoldaFen.Common;
using SoldaFen.Contracts;

namespace SoldaFen.Client.ViewModels;

public sealed class PaymentViewModel(SoldaFenApiClient api) : ObservableObject
{
    private PaymentPageResponse? _page;
    private string _currency = "CNY", _amount = "10", _months = "1", _status = "", _entitlement = "";
    private bool _consent, _available, _busy;
    private PaymentChannelResponse? _channel;
    private Guid? _orderId;
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens; the same key is sent on every create
    /// attempt until one of the inputs changes, so a retry after a failure reuses it.
    /// </summary>
    private string _key = Guid.NewGuid().ToString("N");
    /// <summary>
    /// The channel filter depends on currency in free mode, so the list is rebuilt here, and
    /// presets, range and QR are re-notified.
    /// </summary>
    public string Currency { get => _currency; set { if (Set(ref _currency, value)) { Consent = false; _orderId = null; _key = Guid.NewGuid().ToString("N"); RefreshChannels(); Raise(nameof(Presets)); Raise(nameof(Range)); Raise(nameof(QrUrl)); } } }
    public string Amount { get => _amount; set { if (Set(ref _amount, value)) { Consent = false; _orderId = null; _key = Guid.NewGuid().ToString("N"); Raise(nameof(QrUrl)); } } }
    /// <summary>
    /// Unlike Amount and Currency, a months change leaves Consent as it was.
    /// </summary>
    public string Months { get => _months; set { if (Set(ref _months, value)) { _orderId = null; _key = Guid.NewGuid().ToString("N"); Raise(nameof(QrUrl)); } } }
    /// <summary>
    /// Only withdrawing consent drops the order; setting it to true keeps any existing order.
    /// </summary>
    public bool Consent { get => _consent; set { if (Set(ref _consent, value) && !value) { _orderId = null; Raise(nameof(QrUrl)); } } }
    public bool Available { get => _available; private set { if (Set(ref _available, value)) Raise(nameof(CanCreate)); } }
    /// <summary>
    /// When _page is null, `IsPlaceholder == false` is false, so nothing can be created before a
    /// successful load.
    /// </summary>
    public bool CanCreate => Available && _page?.IsPlaceholder == false && Channel is not null;
    /// <summary>
    /// With no page loaded, both IsFree and IsSubscription are false, so Title and Notice fall back
    /// to the subscription texts.
    /// </summary>
    public bool IsFree => _page?.Platform.Mode == "Free";
    public bool IsSubscription => _page?.Platform.Mode == "Subscription";
    public string Title => IsFree ? DonationNotice.Title(ClientLanguage.Current) : ClientLanguage.Text("Monthly subscription");
    public string Notice => IsFree ? DonationNotice.Body(ClientLanguage.Current) : ClientLanguage.Text("Subscriptions provide Hub access for calendar months. Access is granted only after verified receipt.");
    public string ConsentText => DonationNotice.Consent(ClientLanguage.Current);
    /// <summary>
    /// Any currency other than USD or JPY shows the CNY range.
    /// </summary>
    public string Range => Currency switch { "USD" => "USD 1–99", "JPY" => "JPY 100–19999", _ => "CNY 1–999" };
    public IReadOnlyList<string> Currencies { get; } = ["CNY", "USD", "JPY"];
    public IReadOnlyList<int> Presets => DonationNotice.Presets(Currency);
    public string Recipient => _page?.Recipient ?? "";
    public string Contact => _page?.CorrectionContact ?? "";
    public string Price => _page?.MonthlyPrice is { } amount ? $"{amount} {_page.SubscriptionCurrency} / {ClientLanguage.Text("calendar month")}" : ClientLanguage.Text("Monthly price pending configuration");
    public string Entitlement { get => _entitlement; private set => Set(ref _entitlement, value); }
    public string Status { get => _status; private set => Set(ref _status, value); }
    public ObservableCollection<PaymentChannelResponse> Channels { get; } = [];
    public PaymentChannelResponse? Channel { get => _channel; set { if (Set(ref _channel, value)) { Consent = false; _orderId = null; _key = Guid.NewGuid().ToString("N"); Raise(nameof(QrUrl)); Raise(nameof(CanCreate)); } } }
    /// <summary>
    /// The QR appears only while available, and then only for a placeholder page or after an order
    /// exists; for example, a successful CreateAsync sets the order and shows the selected
    /// channel's image, and a later Amount edit clears the order and hides it.
    /// </summary>
    public string? QrUrl => Available && (_page?.IsPlaceholder == true || _orderId is not null) ? Channel?.QrImageUrl : null;
    /// <summary>
    /// In free mode channels are matched to the chosen currency, otherwise to the page's
    /// subscription currency. The earlier selection is kept if an equal item is still listed, else
    /// the first item is taken, or null when none match. A different channel goes through the
    /// Channel setter and resets consent and key.
    /// </summary>
    private void RefreshChannels()
    {
        var prior = Channel; Channels.Clear();
        foreach (var item in _page?.Channels.Where(x => x.Currency == (IsFree ? Currency : _page.SubscriptionCurrency)) ?? []) Channels.Add(item);
        Channel = Channels.FirstOrDefault(x => x == prior) ?? Channels.FirstOrDefault();
    }
    public async Task RefreshAsync()
    {
        // A call made while another is running returns at once without waiting, so the refresh
        // inside CreateAsync's catch can be skipped.
        if (_busy) return;
        _busy = true;
        try
        {
            // One five-second token covers both requests, so the entitlement call gets only the
            // time the page request left.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var page = await api.GetPaymentPageAsync(timeout.Token);
            // On the first load or a new platform version, consent, order, key and status are
            // reset and channels rebuilt; with the same version the page is swapped in and the
            // existing channel list is kept.
            if (_page is null || page.Platform.Version != _page.Platform.Version)
            {
                Consent = false; _orderId = null; _key = Guid.NewGuid().ToString("N");
                Status = page.IsPlaceholder ? ClientLanguage.Text("Payment configuration is a placeholder. No payment order can be created.") : "";
                _page = page; RefreshChannels();
            }
            else _page = page;
            Available = true;
            // Without an access token the entitlement is not fetched and the previous text stays.
            if (api.AccessToken is not null)
            {
                var value = await api.GetEntitlementAsync(timeout.Token);
                Entitlement = EntitlementText.Format(value, ClientLanguage.Current) + $" · {ClientLanguage.Text("Total grants")}: {value.GrantedMonths} {ClientLanguage.Text("calendar months")}" + "\n" + EntitlementText.Sources(value, ClientLanguage.Current);
            }
            // These properties are computed from _page, so they are re-notified after every
            // successful load.
            foreach (var name in new[] { nameof(IsFree), nameof(IsSubscription), nameof(Title), nameof(Notice), nameof(ConsentText), nameof(Recipient), nameof(Contact), nameof(Price), nameof(QrUrl), nameof(CanCreate) }) Raise(name);
        }
        catch (Exception)
        { Available = false; Consent = false; _orderId = null; Status = ClientLanguage.Text("Payment status unavailable. Refresh before paying."); Raise(nameof(QrUrl)); }
        finally { _busy = false; }
    }
    /// <summary>
    /// Creates an order for the current mode and, on success, records its id and shows a pending
    /// status with the QR.
    /// </summary>
    public async Task CreateAsync()
    {
        if (!CanCreate || _page is null || Channel is null) return;
        try
        {
            if (IsFree)
            {
                // NumberStyles.None accepts only digits, so "10" parses but "10.5", "-5" or " 10"
                // fail, as does any amount DonationNotice.ValidAmount rejects or a missing
                // consent.
                if (!Consent || !decimal.TryParse(Amount, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || !DonationNotice.ValidAmount(Currency, value)) throw new InvalidOperationException(ClientLanguage.Text("Confirm the notice and enter a valid integer amount."));
                var donation = await api.CreateDonationAsync(new(Currency, value, _key, Consent, _page.TermsVersion, _page.Platform.Version, Channel.Provider));
                _orderId = donation.Id;
            }
            else
            {
                // Months must be plain digits from 1 to 120, so "0", "121" or "+3" are rejected.
                if (!int.TryParse(Months, NumberStyles.None, CultureInfo.InvariantCulture, out var months) || months is < 1 or > 120) throw new InvalidOperationException(ClientLanguage.Text("Months must be between 1 and 120."));
                var order = await api.CreateSubscriptionOrderAsync(new(months, Channel.Provider, _key, _page.Platform.Version));
                _orderId = order.Id;
            }
            // The order id is appended to the status line.
            Status = ClientLanguage.Text("Pending verification. A static QR code does not prove receipt.") + " · " + _orderId;
            Raise(nameof(QrUrl));
        }
        catch (Exception ex)
        { _orderId = null; Status = ClientLanguage.Text(ex.Message); Raise(nameof(QrUrl)); await RefreshAsync(); }
    }
}
