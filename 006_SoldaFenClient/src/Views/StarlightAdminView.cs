/*
 * Shows an admin view for the Starlight donation settings, which loads on its first Loaded event
 * and again whenever Refresh is clicked. Every server call goes through RunAsync. It allows one
 * call at a time, disables the form while the call runs, applies a 20-second timeout linked to the
 * view's lifetime, and reports the outcome in the status line. Owners get the full panel, QR and
 * bank form, while other users see only the donation-history toggle. Each reply passes through
 * SetSettingsAsync or SetHistory, which keep _settings, _history and the shared revision number in
 * step.
 */
using SoldaFen.Client.Services;
using SoldaFen.Contracts;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace SoldaFen.Client.Views;

internal sealed class StarlightAdminView : UserControl, IDisposable
{
    private readonly SoldaFenApiClient _api;
    private readonly bool _isOwner;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly StackPanel _form = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Each label is bound to the resource "UiText.Starlight." plus the key, through Check.
    /// </summary>
    private readonly CheckBox _enabled = Check("PanelEnabled");
    private readonly CheckBox _expanded = Check("DefaultExpanded");
    private readonly CheckBox _collapse = Check("AllowCollapse");
    private readonly CheckBox _remember = Check("Remember");
    private readonly CheckBox _bankEnabled = Check("ShowBank");
    private readonly CheckBox _showHistory = Check("ShowHistory");
    private readonly QrEditor _alipay = new("Alipay");
    private readonly QrEditor _wechat = new("Wechat");
    /// <summary>
    /// The MaxLength values cap how much text each field accepts before anything is sent.
    /// </summary>
    private readonly TextBox _name = Field(120), _bank = Field(120), _account = Field(100), _branch = Field(160), _note = Field(300);
    /// <summary>
    /// Only owners ever get this value, so non-owner code paths leave it null.
    /// </summary>
    private StarlightAdminSettings? _settings;
    /// <summary>
    /// A non-null value means a load has succeeded, and RunAsync re-enables the form only then.
    /// </summary>
    private DonationHistorySettings? _history;
    /// <summary>
    /// Both RunAsync and UploadAsync check this flag, so a click while a request is pending is
    /// dropped rather than queued.
    /// </summary>
    private bool _busy;
    public StarlightAdminView(SoldaFenApiClient api, bool isOwner)
    {
        _api = api;
        _isOwner = isOwner;
        Content = Build();
        // The form stays disabled until the first load succeeds.
        _form.IsEnabled = false;
        // Loaded can fire again when the control is re-added to the tree, and the null check
        // limits reloading to times when no load has succeeded yet. A failed first load is
        // therefore retried on the next Loaded.
        Loaded += async (_, _) => { if (_history is null) await ReloadAsync(); };
    }

    private UIElement Build()
    {
        var root = new StackPanel { Margin = new Thickness(20) };
        // The Refresh and Preview buttons sit outside _form, so they stay usable while the form is
        // disabled or a load has failed.
        root.Children.Add(new WrapPanel
        {
            Children =
            {
                StarlightUi.Button("Refresh", async (_, _) => await ReloadAsync()),
                StarlightUi.Button("Preview", (_, _) => new StarlightWindow(_api, false) { Owner = Window.GetWindow(this) }.Show())
            }
        });
        _status.Margin = new Thickness(0, 8, 0, 12);
        root.Children.Add(_status);
        var ordersCard = new StackPanel();
        ordersCard.Children.Add(StarlightUi.Text("Orders", "CardTitle", null));
        ordersCard.Children.Add(_showHistory);
        var saveHistory = StarlightUi.Button("SaveHistory", async (_, _) => await SaveHistoryAsync());
        saveHistory.HorizontalAlignment = HorizontalAlignment.Left;
        ordersCard.Children.Add(saveHistory);
        // The orders card belongs to _form, so it is disabled together with the owner sections.
        _form.Children.Add(Section(ordersCard));
        root.Children.Add(_form);
        if (_isOwner) BuildOwnerSettings();
        return new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private void BuildOwnerSettings()
    {
        var panel = new StackPanel();
        panel.Children.Add(StarlightUi.Text("PanelHeading", "CardTitle", null));
        var options = new WrapPanel();
        foreach (var option in new[] { _enabled, _expanded, _collapse, _remember }) options.Children.Add(option);
        panel.Children.Add(options);
        _form.Children.Add(Section(panel));

        var qrRow = new Grid();
        qrRow.ColumnDefinitions.Add(new ColumnDefinition());
        // The 12-pixel middle column only adds spacing, which is why the WeChat card is placed in
        // column 2.
        qrRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        qrRow.ColumnDefinitions.Add(new ColumnDefinition());
        qrRow.Children.Add(Section(_alipay.Build(async () => await UploadAsync("alipay"))));
        var wechat = Section(_wechat.Build(async () => await UploadAsync("wechat")));
        Grid.SetColumn(wechat, 2);
        qrRow.Children.Add(wechat);
        _form.Children.Add(qrRow);

        var bank = new StackPanel();
        bank.Children.Add(StarlightUi.Text("BankTransfer", "CardTitle", null));
        bank.Children.Add(_bankEnabled);
        var grid = new WrapPanel();
        foreach (var (key, box) in new (string, TextBox)[]
        {
            ("Recipient", _name), ("Bank", _bank), ("Account", _account), ("Branch", _branch), ("TransferNote", _note)
        })
        {
            // The transfer note box is wider than the other bank fields because it holds up to 300
            // characters.
            var item = new StackPanel { Width = key == "TransferNote" ? 318 : 230, Margin = new Thickness(0, 8, 12, 0) };
            item.Children.Add(StarlightUi.Text(key, null, "Text.Secondary"));
            item.Children.Add(box);
            grid.Children.Add(item);
        }
        bank.Children.Add(grid);
        _form.Children.Add(Section(bank));

        var save = StarlightUi.Button("Save", async (_, _) => await SaveAsync());
        save.HorizontalAlignment = HorizontalAlignment.Left;
        _form.Children.Add(save);
    }

    private static Border Section(UIElement content)
    {
        var border = StarlightUi.Card(content, 14);
        border.Margin = new Thickness(0, 0, 0, 12);
        return border;
    }

    private static CheckBox Check(string key)
    {
        var box = new CheckBox();
        box.Margin = new Thickness(0, 6, 12, 4);
        // A resource reference, unlike a one-time lookup, updates the label whenever that resource
        // is replaced.
        box.SetResourceReference(ContentControl.ContentProperty, "UiText.Starlight." + key);
        return box;
    }

    private static TextBox Field(int limit) => new() { MaxLength = limit, Margin = new Thickness(0, 4, 0, 4) };

    /// <summary>
    /// Owners load the full admin settings, and the history toggle is derived from them. Non-owners
    /// fetch only the history settings.
    /// </summary>
    private Task ReloadAsync() => RunAsync(async ct =>
    {
        if (_isOwner)
        {
            var settings = await _api.GetStarlightAdminAsync(ct);
            await SetSettingsAsync(settings, true, ct);
        }
        else
        {
            SetHistory(await _api.GetDonationHistorySettingsAsync(ct));
        }
    });

    private Task SaveHistoryAsync() => RunAsync(async ct =>
    {
        // Nothing can be saved before a load has produced a revision.
        if (_history is null) return;
        var saved = await _api.SaveDonationHistorySettingsAsync(
            _history with { Visible = _showHistory.IsChecked == true }, ct);
        SetHistory(saved);
        // Saving history returns a new revision, and copying it into _settings keeps the revision
        // that SaveAsync and UploadAsync send in step with the server's latest reply.
        if (_settings is not null) _settings = _settings with { Settings = _settings.Settings with { Revision = saved.Revision } };
    }, "Saved");

    private void SetHistory(DonationHistorySettings history)
    {
        _history = history;
        _showHistory.IsChecked = history.Visible;
    }

    private Task SaveAsync() => RunAsync(async ct =>
    {
        if (_settings is null) return;
        // The request carries the revision from the last reply together with the current editor
        // values.
        var request = new StarlightSettingsRequest(_settings.Settings.Revision,
            new StarlightPanelSettings(_enabled.IsChecked == true, _expanded.IsChecked == true, _collapse.IsChecked == true, _remember.IsChecked == true),
            _alipay.Recipient.Text, _wechat.Recipient.Text, _bankEnabled.IsChecked == true,
            new StarlightBankDetails(_name.Text, _bank.Text, _account.Text, _branch.Text, _note.Text, false));
        var saved = await _api.SaveStarlightAsync(request, ct);
        // Passing true reloads the editor from the server's saved copy, so the fields show what
        // was actually stored.
        await SetSettingsAsync(saved, true, ct);
    }, "Saved");

    private async Task UploadAsync(string channel)
    {
        // The busy check runs before the file dialog opens, and RunAsync checks again after the
        // dialog closes.
        if (_busy || _settings is null) return;
        var dialog = new OpenFileDialog { Filter = "PNG (*.png)|*.png", CheckFileExists = true };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        await RunAsync(async ct =>
        {
            var settings = await _api.UploadStarlightQrAsync(channel, _settings.Settings.Revision, dialog.FileName, ct);
            // Passing false leaves the checkboxes and text fields alone, so unsaved edits survive
            // an upload and only the QR previews refresh.
            await SetSettingsAsync(settings, false, ct);
        }, "Saved");
    }

    private async Task SetSettingsAsync(StarlightAdminSettings settings, bool loadEditor, CancellationToken ct)
    {
        _settings = settings;
        // For owners the history state is rebuilt from the admin reply, so its revision always
        // matches _settings.
        SetHistory(new DonationHistorySettings(settings.Settings.Revision, settings.Preview.ShowDonationHistory));
        if (loadEditor)
        {
            var s = settings.Settings;
            _enabled.IsChecked = s.Panel.Enabled;
            _expanded.IsChecked = s.Panel.DefaultExpanded;
            _collapse.IsChecked = s.Panel.AllowCollapse;
            _remember.IsChecked = s.Panel.RememberLocalState;
            _alipay.Recipient.Text = s.AlipayRecipient;
            _wechat.Recipient.Text = s.WechatRecipient;
            _bankEnabled.IsChecked = s.ShowBank;
            _name.Text = s.Bank.Recipient;
            _bank.Text = s.Bank.Bank;
            _account.Text = s.Bank.Account;
            _branch.Text = s.Bank.Branch;
            _note.Text = s.Bank.Note;
        }
        // Both previews load at the same time. RefreshAsync catches its own failures, so one bad
        // image does not stop the other from loading.
        await Task.WhenAll(_alipay.RefreshAsync(_api, settings.Preview.Alipay, ct),
            _wechat.RefreshAsync(_api, settings.Preview.Wechat, ct));
    }

    private async Task RunAsync(Func<CancellationToken, Task> action, string? result = null)
    {
        // Overlapping calls and calls made after Dispose are ignored without any message.
        if (_busy || _lifetime.IsCancellationRequested) return;
        _busy = true;
        _form.IsEnabled = false;
        _status.Text = ClientLanguage.Text("Loading Starlight…");
        // When the call ends, the finally block re-enables the form only if _history is set, so a
        // failed first load leaves the form disabled until a refresh succeeds.
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // If a call is still pending after 20 seconds it is cancelled, and the resulting
            // exception message appears in the status line.
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            await action(timeout.Token);
            // The result argument only acts as a flag: any non-null value shows the same saved
            // message.
            _status.Text = result is null ? "" : ClientLanguage.Text("Starlight settings saved.");
        }
        catch (Exception exception)
        {
            // After Dispose the error is swallowed, so a disposed view's status text is not
            // updated.
            if (!_lifetime.IsCancellationRequested) _status.Text = ClientLanguage.Text(exception.Message);
        }
        finally { _busy = false; _form.IsEnabled = _history is not null; }
    }

    public void Dispose()
    {
        // Cancelling before disposing lets any in-flight linked timeout token see the
        // cancellation.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Holds one payment channel's recipient box, preview image and status line. Build must run
    /// before RefreshAsync, which does nothing while _frame is null.
    /// </summary>
    private sealed class QrEditor(string key)
    {
        public TextBox Recipient { get; } = Field(160);
        private readonly System.Windows.Controls.Image _image = new() { Width = 125, Height = 125, Stretch = System.Windows.Media.Stretch.Uniform };
        private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
        private Border? _frame;

        public UIElement Build(Func<Task> upload)
        {
            var panel = new StackPanel();
            panel.Children.Add(StarlightUi.Text(key, "CardTitle", null));
            // The frame stays collapsed until an image has been decoded.
            _frame = new Border { Background = System.Windows.Media.Brushes.White, Child = _image, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(6), Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 6) };
            panel.Children.Add(_frame);
            panel.Children.Add(_status);
            panel.Children.Add(StarlightUi.Text("Recipient", null, "Text.Secondary"));
            panel.Children.Add(Recipient);
            var button = StarlightUi.Button("Upload", async (_, _) => await upload());
            button.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(button);
            return panel;
        }

        public async Task RefreshAsync(SoldaFenApiClient api, StarlightQrChannel value, CancellationToken ct)
        {
            if (_frame is null) return;
            // The editor is reset to its "no image" state first, so an empty URL or a failed fetch
            // never leaves an old picture showing.
            _frame.Visibility = Visibility.Collapsed;
            _image.Source = null;
            _status.Text = ClientLanguage.Text("No verified QR image is available.");
            if (string.IsNullOrEmpty(value.ImageUrl)) return;
            // Any failure to read or decode the image is swallowed, leaving the reset state from
            // above.
            try
            {
                var bytes = await api.ReadStarlightQrAsync(value.ImageUrl, ct);
                _image.Source = StarlightUi.DecodeQr(bytes);
                _frame.Visibility = Visibility.Visible;
                // With a timestamp, the status shows it in local time using the short "g" pattern.
                // Without one, it falls back to a fixed message.
                _status.Text = value.UpdatedAtUtc is { } updated ? ClientLanguage.Format("QR updated {0}", updated.ToLocalTime().ToString("g")) : ClientLanguage.Text("QR from existing payment configuration.");
            }
            catch (Exception) { }
        }
    }
}
