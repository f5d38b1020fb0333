/*
 * Shows suggested CNY donation amounts and then loads the user's donation history after the window
 * appears, turning each record into a card. A loading status line sits in the record list until
 * the request finishes. It is then replaced by one card per record, or its text switches to a
 * no-history or unavailable message. The request is cancelled after fifteen seconds or when the
 * window closes, whichever comes first.
 */
#pragma warning disable CA1506
using System.Windows.Controls;
using SoldaFen.Client.Services;
using SoldaFen.Client.Views;
using SoldaFen.Common;

namespace SoldaFen.Client;

internal sealed class DonationHistoryWindow : System.Windows.Window
{
    public DonationHistoryWindow(SoldaFenApiClient api)
    {
        Width = 540;
        Height = 440;
        MinWidth = 400;
        MinHeight = 320;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        SetResourceReference(TitleProperty, "UiText.Starlight.Orders");
        SetResourceReference(BackgroundProperty, "Brush.Background.Root");
        SetResourceReference(ForegroundProperty, "Brush.Text.Primary");

        var panel = new StackPanel { Margin = new System.Windows.Thickness(24) };
        panel.Children.Add(StarlightUi.Text("SuggestedAmounts", "SectionTitle"));
        panel.Children.Add(new TextBlock
        {
            Text = string.Join("  ·  ", DonationNotice.Presets("CNY").Select(amount => $"¥{amount}")),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 8, 0, 18)
        });
        panel.Children.Add(StarlightUi.Text("Orders", "SectionTitle"));
        var detail = StarlightUi.Text("HistoryDetail", null, "Text.Secondary");
        detail.Margin = new System.Windows.Thickness(0, 6, 0, 12);
        panel.Children.Add(detail);
        var records = new StackPanel();
        panel.Children.Add(records);
        var status = StarlightUi.Text("Loading", null, "Text.Secondary");
        records.Children.Add(status);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        Loaded += async (_, _) =>
        {
            // The token source bounds the whole load to fifteen seconds, and the using declaration
            // disposes it when the handler ends.
            using var lifetime = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Closing the window mid-request cancels the token, so a closed window stops the load.
            EventHandler closed = (_, _) => lifetime.Cancel();
            Closed += closed;
            try
            {
                try
                {
                    var history = await api.GetMyDonationsAsync(lifetime.Token);
                    // Any cancellation seen here, by timeout or by closing, skips building the
                    // list, leaving the loading text as it is.
                    if (lifetime.IsCancellationRequested) return;
                    if (history.Count == 0)
                    {
                        status.SetResourceReference(TextBlock.TextProperty, "UiText.Starlight.NoHistory");
                        return;
                    }

                    // Clearing drops the loading status, so it never shows beside the cards.
                    records.Children.Clear();
                    foreach (var donation in history)
                    {
                        // A record with no consent time shows a dash in its place.
                        var consent = donation.ConsentAtUtc?.ToLocalTime()
                            .ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? "—";
                        // The "0.##" format drops trailing zeros and keeps at most two decimals,
                        // so 10 prints as "10", 12.5 as "12.5", and 3.456 rounds to "3.46".
                        var amount = donation.Amount.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
                        var card = StarlightUi.Card(new TextBlock
                        {
                            Text = $"{donation.Currency} {amount}   ·   {ClientLanguage.Text(donation.Status)}   ·   {consent}",
                            TextWrapping = System.Windows.TextWrapping.Wrap
                        });
                        card.Margin = new System.Windows.Thickness(0, 0, 0, 6);
                        records.Children.Add(card);
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                    or InvalidOperationException or System.Text.Json.JsonException)
                {
                    status.SetResourceReference(TextBlock.TextProperty, "UiText.Starlight.HistoryUnavailable");
                }
            }
            finally
            {
                // The finally runs before the using declaration disposes the token source, so the
                // Closed handler is removed first and can no longer cancel a disposed source.
                Closed -= closed;
            }
        };
    }
}
#pragma warning restore CA1506
