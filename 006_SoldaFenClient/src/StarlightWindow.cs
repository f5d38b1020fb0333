/*
 * A donation window that lays out a thank-you letter, two QR payment cards, donation notes and
 * optional buttons for bank details and past orders, then keeps the payment parts in step with the
 * server. RefreshAsync is the single path for live data: it fetches the channel list, updates the
 * bank button and history button, and hands each QR channel to RefreshCardAsync, which downloads
 * and decodes the image into a QrCard. Refreshes start on load, repeat every 30 seconds and run
 * again on activation, with _loading keeping them from overlapping and _lifetime stopping them
 * once the window closes. The bank dialog is opened from the last bank details received and is
 * closed whenever those details change.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SoldaFen.Client.Services;
using SoldaFen.Client.Views;
using SoldaFen.Contracts;

namespace SoldaFen.Client;

public sealed class StarlightWindow : Window
{
    private readonly SoldaFenApiClient _api;
    private readonly Button _bankButton;
    private readonly Button? _historyButton;
    /// <summary>
    /// Shared status line: it says Loading until the first refresh succeeds, and shows the
    /// Unavailable text after a failed refresh.
    /// </summary>
    private readonly TextBlock _status = StarlightUi.Text("Loading", null, "Text.Secondary");
    private readonly QrCard _alipay = new("Alipay", "ScanAlipay");
    private readonly QrCard _wechat = new("Wechat", "ScanWechat");
    /// <summary>
    /// Cancelled and disposed on Closed; every refresh links its timeout to this token, so closing
    /// the window aborts any request still in flight.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Last bank details shown. ShowBank compares new details against this value, and OpenBank
    /// reads it, so the dialog always renders what the button was shown for.
    /// </summary>
    private StarlightBankDetails? _currentBank;
    private Window? _bankWindow;
    /// <summary>
    /// True while a refresh is running, so a timer tick or activation that arrives mid-refresh is
    /// dropped rather than run in parallel.
    /// </summary>
    private bool _loading;

    public StarlightWindow(SoldaFenApiClient api, bool showAccountPayments)
    {
        _api = api;
        ConfigureWindow(this, "Title", 964, 550);
        _bankButton = StarlightUi.Button("OpenBank", (_, _) => OpenBank());
        _bankButton.Margin = new Thickness(0, 12, 0, 0);
        _bankButton.HorizontalAlignment = HorizontalAlignment.Left;
        _bankButton.Visibility = Visibility.Collapsed;
        // The orders button exists only when account payments are enabled, and even then stays
        // collapsed until a refresh reports that history should be shown.
        if (showAccountPayments)
        {
            _historyButton = StarlightUi.Button("Orders",
                (_, _) => new DonationHistoryWindow(_api) { Owner = this }.ShowDialog());
            _historyButton.Visibility = Visibility.Collapsed;
            _historyButton.HorizontalAlignment = HorizontalAlignment.Left;
        }
        Content = FitContent(Build(), 944);
        // The timer starts before the first refresh, so the 30-second cycle runs from load time
        // and not from the end of that first request.
        Loaded += async (_, _) => { _refresh.Start(); await RefreshAsync(); };
        // Activated can fire before Loaded; the IsLoaded check leaves the first fetch to the
        // Loaded handler.
        Activated += async (_, _) => { if (IsLoaded) await RefreshAsync(); };
        _refresh.Tick += async (_, _) => await RefreshAsync();
        Closed += (_, _) => { _refresh.Stop(); _lifetime.Cancel(); _lifetime.Dispose(); };
    }

    private DockPanel Build()
    {
        var root = new DockPanel();
        var header = new DockPanel { Margin = new Thickness(20, 0, 20, 14) };
        var back = StarlightUi.Button("Back", (_, _) => Close());
        DockPanel.SetDock(back, Dock.Right);
        header.Children.Add(back);
        var icon = new Image
        {
            Width = 36,
            Height = 36,
            Margin = new Thickness(0, 0, 12, 0)
        };
        icon.SetResourceReference(Image.SourceProperty, "SoldaFenAppIcon");
        DockPanel.SetDock(icon, Dock.Left);
        header.Children.Add(icon);
        var heading = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        heading.Children.Add(StarlightUi.Text("Title", "SectionTitle"));
        heading.Children.Add(StarlightUi.Text("English", "Caption", "Starlight.Gold"));
        header.Children.Add(heading);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var workspace = new Grid { Margin = new Thickness(20, 0, 20, 0) };
        // Three columns: left for the letter, a 22-unit gap, right for payments. The three auto
        // rows hold the letter and cards, then the thanks line and notes, then the orders and bank
        // buttons, which keeps both buttons aligned on the bottom row.
        workspace.ColumnDefinitions.Add(new ColumnDefinition());
        workspace.ColumnDefinitions.Add(new() { Width = new GridLength(22) });
        workspace.ColumnDefinitions.Add(new ColumnDefinition());
        for (var row = 0; row < 3; row++)
            workspace.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        workspace.Children.Add(BuildStory());
        var support = BuildSupport();
        Grid.SetColumn(support, 2);
        workspace.Children.Add(support);
        var thanks = StarlightUi.Text("LetterThanks", "Secondary", "Starlight.Gold");
        thanks.LineHeight = 18;
        thanks.VerticalAlignment = VerticalAlignment.Bottom;
        thanks.Margin = new Thickness(0, 12, 0, 0);
        Grid.SetRow(thanks, 1);
        workspace.Children.Add(thanks);
        var notes = BuildDonationNotes();
        Grid.SetRow(notes, 1);
        Grid.SetColumn(notes, 2);
        workspace.Children.Add(notes);
        if (_historyButton is not null)
        {
            _historyButton.Margin = new Thickness(0, 12, 0, 0);
            Grid.SetRow(_historyButton, 2);
            workspace.Children.Add(_historyButton);
        }
        Grid.SetRow(_bankButton, 2);
        Grid.SetColumn(_bankButton, 2);
        workspace.Children.Add(_bankButton);
        root.Children.Add(workspace);
        return root;
    }

    private StackPanel BuildStory()
    {
        var panel = new StackPanel();
        panel.Children.Add(BuildHero());
        // Each key becomes one paragraph under the hero, in this order, spaced 9 units apart.
        foreach (var key in new[] { "LetterOpening", "LetterEncouragement", "LetterInvitation", "LetterUseOfFunds" })
        {
            var text = StarlightUi.Text(key, "Body", "Text.Secondary");
            text.LineHeight = 19;
            text.Margin = new Thickness(0, 9, 0, 0);
            panel.Children.Add(text);
        }
        return panel;
    }

    private StackPanel BuildSupport()
    {
        var panel = new StackPanel();
        var title = StarlightUi.Text("SupportTogether", "SectionTitle");
        title.FontWeight = FontWeights.SemiBold;
        title.Margin = new Thickness(0, 0, 0, 8);
        panel.Children.Add(title);
        _status.Margin = new Thickness(0, 0, 0, 8);
        panel.Children.Add(_status);

        var cards = new Grid();
        cards.ColumnDefinitions.Add(new ColumnDefinition());
        // Two equal columns for the QR cards with a 14-unit gap; the cards' Surface borders are
        // placed here once and then only shown or cleared.
        cards.ColumnDefinitions.Add(new() { Width = new GridLength(14) });
        cards.ColumnDefinitions.Add(new ColumnDefinition());
        cards.Children.Add(_alipay.Surface);
        Grid.SetColumn(_wechat.Surface, 2);
        cards.Children.Add(_wechat.Surface);
        panel.Children.Add(cards);
        return panel;
    }

    private static StackPanel BuildDonationNotes()
    {
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 12, 0, 0) };
        foreach (var key in new[] { "GivingIsOptional", "DonationsFinal", "VerifyPayment" })
        {
            var row = new DockPanel();
            // The bullet is added first with a fixed width, so the text, as the DockPanel's last
            // child, fills the rest of the row and wraps beside the bullet.
            var bullet = new TextBlock { Text = "•", Width = 16, LineHeight = 18, VerticalAlignment = VerticalAlignment.Top };
            bullet.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Starlight.Gold");
            row.Children.Add(bullet);
            var text = StarlightUi.Text(key, "Secondary", "Text.Secondary");
            text.LineHeight = 18;
            row.Children.Add(text);
            panel.Children.Add(row);
        }
        return panel;
    }

    private static Border BuildHero()
    {
        var hero = new Grid { MinHeight = 124 };
        hero.ColumnDefinitions.Add(new ColumnDefinition());
        // The second column is fixed at 138 units and holds the 110-unit mark over a glow that
        // fades from partial opacity to fully transparent.
        hero.ColumnDefinitions.Add(new() { Width = new GridLength(138) });
        var text = StarlightUi.Text("Tagline", "PageTitle");
        text.FontWeight = FontWeights.SemiBold;
        text.Margin = new Thickness(18, 12, 0, 12);
        text.VerticalAlignment = VerticalAlignment.Center;
        hero.Children.Add(text);

        var artPanel = new Grid
        {
            Background = new RadialGradientBrush(Color.FromArgb(54, 222, 175, 111), Color.FromArgb(0, 222, 175, 111))
        };
        var art = StarlightMark.CreateVector();
        art.Width = 110;
        art.Height = 110;
        artPanel.Children.Add(art);
        Grid.SetColumn(artPanel, 1);
        hero.Children.Add(artPanel);

        var card = StarlightUi.Card(hero, 0);
        card.SetResourceReference(Border.BackgroundProperty, "Brush.Starlight.Surface");
        return card;
    }

    /// <summary>
    /// Fixes the content at a design width and wraps it in a Viewbox that only scales down,
    /// uniformly. Example: if the window is capped so only 472 units are available for 944-wide
    /// content, everything renders at half size; a larger window never enlarges it.
    /// </summary>
    private static Border FitContent(FrameworkElement content, double width)
    {
        content.Width = width;
        var viewbox = new Viewbox
        {
            Child = content,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var border = new Border { Child = viewbox, Padding = new Thickness(7, 12, 7, 14) };
        border.SetResourceReference(Border.BackgroundProperty, "Brush.Background.Root");
        return border;
    }

    private static void ConfigureWindow(Window window, string title, double width, double height)
    {
        window.Width = width;
        window.Height = height;
        window.ResizeMode = ResizeMode.CanMinimize;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.SetResourceReference(Window.TitleProperty, $"UiText.Starlight.{title}");
        window.SetResourceReference(Control.BackgroundProperty, "Brush.Background.Root");
        window.SetResourceReference(Control.ForegroundProperty, "Brush.Text.Primary");
        // The size caps are recalculated once the window has a handle, when its DPI changes, and
        // when it moves, because a move can place it on a monitor with a different working area.
        window.SourceInitialized += (_, _) => FitToWorkingArea(window, VisualTreeHelper.GetDpi(window));
        window.DpiChanged += (_, e) => FitToWorkingArea(window, e.NewDpi);
        window.LocationChanged += (_, _) => FitToWorkingArea(window, VisualTreeHelper.GetDpi(window));
        window.PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) window.Close(); };
    }

    /// <summary>
    /// Caps the window at the working area of its current monitor. That area is in physical pixels,
    /// so it is divided by the DPI scale to get device-independent units. Example: 1920 pixels at
    /// 150% scaling gives a MaxWidth of 1280. Before the handle exists there is no screen to query,
    /// so the method returns early.
    /// </summary>
    private static void FitToWorkingArea(Window window, DpiScale dpi)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;
        var area = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
        window.MaxWidth = area.Width / dpi.DpiScaleX;
        window.MaxHeight = area.Height / dpi.DpiScaleY;
    }

    private async Task RefreshAsync()
    {
        if (_loading || _lifetime.IsCancellationRequested) return;
        _loading = true;
        try
        {
            // The 8-second limit covers the channel request and both image downloads together, and
            // the link to _lifetime also cancels all of them when the window closes.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            var channels = await _api.GetStarlightChannelsAsync(timeout.Token);
            // Bank and history state are applied before the images load, so they update even when
            // an image download fails.
            ShowBank(channels.Bank);
            if (_historyButton is not null)
                _historyButton.Visibility = channels.ShowDonationHistory ? Visibility.Visible : Visibility.Collapsed;
            _status.Visibility = Visibility.Collapsed;
            // Both cards load at the same time. RefreshCardAsync handles its own failures, so one
            // bad image clears only that card and does not reach the catch below.
            await Task.WhenAll(
                RefreshCardAsync(_alipay, channels.Alipay, timeout.Token),
                RefreshCardAsync(_wechat, channels.Wechat, timeout.Token));
        }
        catch
        {
            if (!_lifetime.IsCancellationRequested)
            {
                _alipay.Clear();
                _wechat.Clear();
                ShowBank(null);
                if (_historyButton is not null) _historyButton.Visibility = Visibility.Collapsed;
                _status.SetResourceReference(TextBlock.TextProperty, "UiText.Starlight.Unavailable");
                _status.Visibility = Visibility.Visible;
            }
        }
        finally { _loading = false; }
    }
    /// <summary>
    /// An empty or missing image URL means the channel is not configured, so the card is cleared.
    /// </summary>
    private async Task RefreshCardAsync(QrCard card, StarlightQrChannel? value, CancellationToken ct)
    {
        var url = value?.ImageUrl;
        if (string.IsNullOrEmpty(url))
        {
            card.Clear();
            return;
        }
        // If the card already shows an equal channel, the download is skipped; this keeps the
        // 30-second refresh from reloading an unchanged image.
        if (card.Channel == value)
            return;
        // Cleared before downloading so an outdated QR is never shown while the new one loads, or
        // after its download fails.
        card.Clear();
        try
        {
            var bytes = await _api.ReadStarlightQrAsync(url, ct);
            // A cancellation that arrives just after the bytes are read still prevents the image
            // from being shown.
            ct.ThrowIfCancellationRequested();
            card.Show(StarlightUi.DecodeQr(bytes), value!);
        }
        catch
        {
            card.Clear();
        }
    }

    /// <summary>
    /// Unchanged details leave any open bank dialog as it is; changed or removed details close it,
    /// so it never shows outdated account information.
    /// </summary>
    private void ShowBank(StarlightBankDetails? bank)
    {
        if (_currentBank == bank) return;
        _currentBank = bank;
        _bankWindow?.Close();
        _bankButton.Visibility = bank is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// ShowDialog blocks here, but the dispatcher keeps running, so refresh ticks still fire and
    /// ShowBank can close this dialog from underneath.
    /// </summary>
    private void OpenBank()
    {
        var bank = _currentBank;
        if (bank is null) return;
        var window = new Window { Owner = this, ShowInTaskbar = false };
        ConfigureWindow(window, "BankTransfer", 680, 460);
        var dialog = new DockPanel { Margin = new Thickness(16, 0, 16, 0) };
        var back = StarlightUi.Button("Back", (_, _) => window.Close());
        back.HorizontalAlignment = HorizontalAlignment.Right;
        back.Margin = new Thickness(0, 10, 0, 0);
        DockPanel.SetDock(back, Dock.Bottom);
        dialog.Children.Add(back);
        dialog.Children.Add(RenderBank(bank));
        window.Content = FitContent(dialog, 654);
        _bankWindow = window;
        // Clearing the reference on close keeps ShowBank from closing a window that is already
        // gone.
        window.Closed += (_, _) => _bankWindow = null;
        window.ShowDialog();
    }

    private Border RenderBank(StarlightBankDetails bank)
    {
        var stack = new StackPanel();
        // Test details get a banner and, further down, no copy buttons, so their values can only
        // be read.
        if (bank.IsTest)
            stack.Children.Add(StarlightUi.Text("TestBank", null, "Starlight.Gold"));
        // One feedback line under all rows reports the result of the latest copy, whichever row it
        // came from.
        var feedback = new TextBlock { Margin = new Thickness(0, 6, 0, 0) };
        // Rows appear in this fixed order, and empty values are left out. The transfer note is
        // shown but cannot be copied.
        foreach (var (label, value, copyable) in new[] { ("Recipient", bank.Recipient, true), ("Bank", bank.Bank, true), ("Account", bank.Account, true), ("Branch", bank.Branch, true), ("TransferNote", bank.Note, false) })
        {
            if (string.IsNullOrEmpty(value)) continue;
            var row = new DockPanel { Margin = new Thickness(0, 7, 0, 0) };
            var name = StarlightUi.Text(label, null, "Text.Secondary");
            name.Width = 125;
            row.Children.Add(name);
            if (copyable && !bank.IsTest)
            {
                var copy = StarlightUi.Button("Copy", (_, _) =>
                {
                    try
                    {
                        // Clipboard.SetText throws ExternalException when the clipboard cannot be
                        // opened, for example while another process holds it. That case shows a
                        // failure message instead of crashing the dialog.
                        Clipboard.SetText(value);
                        feedback.SetResourceReference(TextBlock.TextProperty, "UiText.Starlight.Copied");
                    }
                    catch (ExternalException)
                    {
                        feedback.SetResourceReference(TextBlock.TextProperty, "UiText.Starlight.CopyFailed");
                    }
                });
                // The copy button is docked right before the value is added, so the value fills
                // the space between the label and the button and wraps there.
                DockPanel.SetDock(copy, Dock.Right);
                row.Children.Add(copy);
            }
            row.Children.Add(new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(row);
        }
        stack.Children.Add(feedback);
        var card = StarlightUi.Card(stack, 18);
        card.Margin = new Thickness(0, 6, 0, 0);
        return card;
    }

    /// <summary>
    /// One payment card. Channel records which channel's image is on screen, or is null when the
    /// card shows its Unconfigured status; RefreshCardAsync uses it to skip unchanged channels.
    /// </summary>
    private sealed class QrCard
    {
        private readonly Image _image;
        private readonly Border _qr;
        private readonly TextBlock _status;
        private readonly TextBlock _recipient;
        private readonly TextBlock _scan;
        public Border Surface { get; }
        public StarlightQrChannel? Channel { get; private set; }

        public QrCard(string channel, string scan)
        {
            _image = new Image { Stretch = Stretch.Uniform, Opacity = .82 };
            _status = StarlightUi.Text("Unconfigured", null, "Text.Secondary");
            _recipient = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            var stack = new StackPanel();
            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            var icon = new TextBlock { Text = channel == "Alipay" ? "支" : "💬", FontSize = 18, Margin = new Thickness(0, 0, 8, 0) };
            icon.SetResourceReference(TextBlock.ForegroundProperty, channel == "Alipay" ? "Brush.Accent.Primary" : "Brush.Starlight.Gold");
            header.Children.Add(icon);
            header.Children.Add(StarlightUi.Text(channel, "SectionTitle"));
            stack.Children.Add(header);
            _qr = new Border { Child = _image, Width = 172, Height = 172, Padding = new Thickness(6), CornerRadius = new CornerRadius(9), Background = new SolidColorBrush(Color.FromRgb(214, 182, 141)), HorizontalAlignment = HorizontalAlignment.Center };
            // Nearest-neighbor scaling keeps QR modules sharp-edged when the bitmap is stretched
            // to fit the 172-unit frame, so the code stays scannable.
            RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.NearestNeighbor);
            stack.Children.Add(_qr);
            stack.Children.Add(_status);
            _scan = StarlightUi.Text(scan, "Caption", "Text.Secondary");
            _scan.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(_scan);
            stack.Children.Add(_recipient);
            Surface = StarlightUi.Card(stack);
            // Every card starts in the cleared state, showing Unconfigured, until a refresh
            // supplies an image.
            Clear();
        }

        public void Show(BitmapSource bitmap, StarlightQrChannel channel)
        {
            Channel = channel;
            _image.Source = bitmap;
            _qr.Visibility = _scan.Visibility = Visibility.Visible;
            _status.Visibility = Visibility.Collapsed;
            _recipient.Text = channel.Recipient;
            // A whitespace-only recipient is hidden rather than leaving an empty gap below the
            // scan hint.
            _recipient.Visibility = string.IsNullOrWhiteSpace(channel.Recipient) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Clear undoes everything Show sets, including Channel, so the next refresh will download
        /// the image again.
        /// </summary>
        public void Clear()
        {
            Channel = null;
            _image.Source = null;
            _qr.Visibility = _scan.Visibility = Visibility.Collapsed;
            _status.Visibility = Visibility.Visible;
            _recipient.Text = string.Empty;
            _recipient.Visibility = Visibility.Collapsed;
        }
    }
}
