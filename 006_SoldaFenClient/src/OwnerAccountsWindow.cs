/*
 * A WPF window for creating user accounts, either one account from form fields or a batch parsed
 * from CSV or tab-separated text. Each creation takes two server calls. A preview posts the rows
 * with Confirmed false, and the request is kept and the confirm button enabled only if the server
 * reports CanCreate. Confirming reposts that same request, with the same operation ID, and
 * Confirmed true. Editing any input or switching tabs calls Invalidate, so an older preview can no
 * longer be confirmed. Every button action goes through Run. Generated passwords are shown in the
 * grid and kept for export until the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using SoldaFen.Client.Services;
using SoldaFen.Contracts;
using SoldaFen.DesignSystem.Dialogs;

namespace SoldaFen.Client;

public sealed class OwnerAccountsWindow : Window
{
    private readonly SoldaFenApiClient _api;
    private readonly TextBox _batch = new() { AcceptsReturn = true, AcceptsTab = true, MinHeight = 170, MaxLength = 100_000, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly DataGrid _preview = new() { IsReadOnly = true, AutoGenerateColumns = true, MinHeight = 120, MaxHeight = 250 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) };
    private readonly Button _create = new() { IsEnabled = false };
    private readonly PasswordBox _password = new() { MaxLength = 128 };
    /// <summary>
    /// Set by the last preview; chooses the batch or single-account wording for the confirm prompt,
    /// button and status.
    /// </summary>
    private bool _previewIsBatch;
    /// <summary>
    /// The request that passed preview. Null means there is nothing to confirm, and Create returns
    /// at once.
    /// </summary>
    private OwnerCreateUsersRequest? _request;
    /// <summary>
    /// Set only while Create clears inputs after the server answers, so the resulting TextChanged
    /// and PasswordChanged handlers leave state alone.
    /// </summary>
    private bool _creating;
    /// <summary>
    /// Text for the password export. It stays null until a creation that was not already completed,
    /// and is cleared when the window closes.
    /// </summary>
    private string? _resultDump;
    private static string T(string s) => ClientLanguage.Text(s);
    /// <summary>
    /// subscriptionMode presets the single-account trial checkbox and is the GrantTrial default for
    /// batch rows whose fourth column is empty.
    /// </summary>
    public OwnerAccountsWindow(SoldaFenApiClient api, bool subscriptionMode = false)
    {
        _api = api;
        Title = T("Create accounts"); Width = 800; Height = 760; MinWidth = 600; MaxHeight = SystemParameters.WorkArea.Height; WindowStartupLocation=WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "Brush.Background.Root"); SetResourceReference(ForegroundProperty, "Brush.Text.Primary");
        var s = new StackPanel { Margin = new Thickness(24) };
        Content = new ScrollViewer { Content = s, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        s.Children.Add(new TextBlock { Text = Title, FontSize = 24 });
        var tabs = new TabControl(); s.Children.Add(tabs);
        var single = new StackPanel { Margin = new Thickness(12) }; var name = Field(single, "Username");
        single.Children.Add(new TextBlock { Text = T("Initial password (leave empty to generate)") });
        AutomationProperties.SetName(_password, T("Initial password (leave empty to generate)")); single.Children.Add(_password);
        var reveal = new CheckBox { Content = T("Show initial password"), Margin = new Thickness(0, 6, 0, 6) };
        var visiblePassword = new TextBox { IsReadOnly = true, Visibility = Visibility.Collapsed }; AutomationProperties.SetName(visiblePassword, T("Show initial password"));
        single.Children.Add(visiblePassword); single.Children.Add(reveal);
        // The visible copy is taken once on checking; PasswordChanged unchecks the box, so a stale
        // copy is never left showing.
        reveal.Checked += (_, _) => { visiblePassword.Text = _password.Password; visiblePassword.Visibility = Visibility.Visible; };
        reveal.Unchecked += (_, _) => { visiblePassword.Clear(); visiblePassword.Visibility = Visibility.Collapsed; };
        var address = Field(single, "Email (optional)");
        var grant = new CheckBox { Content = T("Grant one calendar month trial"), IsChecked = subscriptionMode, Margin = new Thickness(0, 12, 0, 12) };
        single.Children.Add(grant);
        // Empty password and email are sent as null rather than empty strings. Unchecking reveal
        // first clears the plain-text copy before the preview call.
        Add(single, "Preview account", () => { reveal.IsChecked = false; return Preview(new OwnerCreateUserRow[] { new(name.Text, string.IsNullOrEmpty(_password.Password) ? null : _password.Password, string.IsNullOrEmpty(address.Text) ? null : address.Text, grant.IsChecked ?? false) }, false); });
        tabs.Items.Add(new TabItem { Header = T("Create account"), Content = single });
        var batch = new StackPanel { Margin = new Thickness(12) };
        batch.Children.Add(new TextBlock { Text = T("Paste UTF-8 CSV or tab-separated rows: Username, InitialPassword, Email, GrantTrial. Maximum 100 accounts."), TextWrapping = TextWrapping.Wrap });
        batch.Children.Add(_batch);
        _batch.TextChanged += (_, _) => { if (!_creating) { _request = null; _create.IsEnabled = false; } };
        Add(batch, "Import CSV", () =>
        {
            var d = new OpenFileDialog { Filter = "CSV (*.csv)|*.csv", CheckFileExists = true };
            // Replacing the text raises TextChanged, which drops any previewed request.
            if (d.ShowDialog(this) == true) _batch.Text = File.ReadAllText(d.FileName, Encoding.UTF8);
            return Task.CompletedTask;
        });
        Add(batch, "Download CSV template", () =>
        {
            var d = new SaveFileDialog { FileName = "SoldaFen-Accounts-Template.csv", Filter = "CSV (*.csv)|*.csv" };
            // Written with a UTF-8 byte order mark; ParseRows strips a leading one from the header
            // and skips that header row.
            if (d.ShowDialog(this) == true) File.WriteAllText(d.FileName, "Username,InitialPassword,Email,GrantTrial\r\nsample-user,,,\r\n", new UTF8Encoding(true));
            return Task.CompletedTask;
        });
        Add(batch, "Preview batch", () => Preview(ParseRows(_batch.Text, subscriptionMode), true));
        tabs.Items.Add(new TabItem { Header = T("Create accounts in bulk"), Content = batch });
        // SelectionChanged is a routed event, so the source check keeps selection changes from
        // controls inside a tab from being treated as tab switches.
        tabs.SelectionChanged += (_, e) => { if (ReferenceEquals(e.OriginalSource, tabs)) { Invalidate(); reveal.IsChecked = false; } };
        // Headers come from the anonymous row property names (Row, Username, Errors,
        // InitialPassword), passed through translation.
        s.Children.Add(_status); s.Children.Add(_preview); _preview.AutoGeneratingColumn += (_, e) => e.Column.Header = T(e.PropertyName);
        Add(s, "Check email delivery status", async () => { var x = await _api.GetAccountSecurityStatusAsync(); _status.Text = $"{T("Requests in the last hour")}: {x.RequestsLastHour}/{x.GlobalBudget} · {T("Accepted by provider (not delivery confirmation)")}: {x.AcceptedByProvider} · {T("Failed or unavailable")}: {x.FailedOrUnavailable}"; if (x.BudgetWarning) _status.Text += "\n" + T("Email budget is nearly exhausted."); });
        _create.Content=T("Confirm and create accounts");_create.Margin=new Thickness(0,14,0,0);_create.Click+=async(_,_)=>await Run(Create);s.Children.Add(_create);
        Add(s, "Export generated initial passwords", () =>
        {
            if (_resultDump is null) return Task.CompletedTask;
            // Exporting needs a non-null dump and an accepted warning dialog before the save
            // dialog opens.
            if (new MythConfirmDialog { Owner = this, Title = Title, Message = T("This file contains initial passwords. Save it privately and delete it after handing credentials to users."), AcceptLabel = T("Confirm"), CancelLabel = T("Cancel") }.ShowDialog() != true) return Task.CompletedTask;
            var d = new SaveFileDialog { FileName = "SoldaFen-Initial-Passwords.txt", Filter = "Text (*.txt)|*.txt" };
            if (d.ShowDialog(this) == true) File.WriteAllText(d.FileName, _resultDump, Encoding.UTF8);
            return Task.CompletedTask;
        });
        // Drops stored requests, passwords and grid contents when the window closes.
        Closed += (_, _) => { _request = null; _resultDump = null; _batch.Clear(); _password.Clear(); visiblePassword.Clear(); _preview.ItemsSource = null; };
        name.TextChanged += (_, _) => Invalidate(); address.TextChanged += (_, _) => Invalidate();
        _password.PasswordChanged += (_, _) => { reveal.IsChecked = false; Invalidate(); };
        grant.Click += (_, _) => Invalidate();
    }
    /// <summary>
    /// Ignored while _creating so that clearing inputs after creation does not count as an edit.
    /// </summary>
    private void Invalidate()
    {
        if (_creating) return;
        _request = null; _create.IsEnabled = false;
    }
    private static TextBox Field(Panel panel, string title)
    {
        panel.Children.Add(new TextBlock { Text = T(title), Margin = new Thickness(0, 8, 0, 4) });
        var box = new TextBox { MaxLength = 254 };
        panel.Children.Add(box);
        return box;
    }
    private void Add(Panel panel, string title, Func<Task> action)
    {
        var b = new Button { Content = T(title), Margin = new Thickness(0, 8, 0, 4) };
        b.Click += async (_, _) => await Run(action);
        panel.Children.Add(b);
    }
    /// <summary>
    /// Disables the whole window while the action runs, so a second click cannot start another
    /// call. Only the listed exception types become status text; any other type propagates.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        IsEnabled = false;
        try { await action(); }
        catch (Exception ex) when (ex is IOException or HttpRequestException or MalformedLineException or InvalidOperationException or FormatException or UnauthorizedAccessException)
        { _status.Text = T(ex.Message); }
        finally { IsEnabled = true; }
    }
    /// <summary>
    /// Fields may be quoted, split on comma or tab, and are not trimmed. Blank lines are skipped,
    /// and a first row whose first field is "Username" (any case, BOM removed) is taken as a
    /// header. Empty password or email fields become null. An empty or missing fourth field takes
    /// defaultGrantTrial; otherwise bool.Parse accepts only true or false in any case and throws
    /// FormatException, which Run shows. For example, "alice,Secret1" gives password Secret1, email
    /// null and the default grant. Text with no rows returns an empty array.
    /// </summary>
    internal static OwnerCreateUserRow[] ParseRows(string text, bool defaultGrantTrial = true)
    {
        using var parser = new TextFieldParser(new StringReader(text)) { HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = false };
        parser.SetDelimiters(",", "\t");
        var rows = new List<OwnerCreateUserRow>();
        while (!parser.EndOfData)
        {
            var f = parser.ReadFields();
            if (f.Length == 0 || f.All(string.IsNullOrEmpty)) continue;
            if (rows.Count == 0 && f[0].TrimStart('\uFEFF').Equals("Username", StringComparison.OrdinalIgnoreCase)) continue;
            // The count is checked before adding, so the 100th row is accepted and a 101st throws;
            // five or more fields also throw.
            if (f.Length is < 1 or > 4 || rows.Count >= 100) throw new FormatException(T("A batch must contain 1-100 accounts and an operation ID."));
            string? pass = f.Length > 1 && f[1].Length>0 ? f[1] : null, mail = f.Length > 2 && f[2].Length>0 ? f[2] : null;
            bool grant = f.Length < 4 || f[3].Length==0 ? defaultGrantTrial : bool.Parse(f[3]);
            rows.Add(new(f[0], pass, mail, grant));
        }
        return rows.ToArray();
    }
    /// <summary>
    /// Invalidate runs first, so a failed or rejected preview leaves nothing confirmable. Each
    /// preview uses a new operation ID.
    /// </summary>
    private async Task Preview(OwnerCreateUserRow[] rows, bool isBatch)
    {
        Invalidate();
        var request = new OwnerCreateUsersRequest(Guid.NewGuid(), rows, false);
        var preview = await _api.AccountPostAsync<OwnerCreateUsersRequest, OwnerCreatePreviewResponse>("api/superadmin/accounts/preview", request);
        _preview.ItemsSource = preview.Rows.Select(x => new
        {
            x.Row,
            x.Username,
            Errors = string.Join("; ", x.Errors.Select(T))
        }).ToArray();
        // Only a request the server accepted is kept, and Create later sends this same object.
        _request = preview.CanCreate ? request : null;
        _create.IsEnabled = preview.CanCreate;
        _previewIsBatch = isBatch;
        _create.Content = T(isBatch ? "Confirm and create accounts" : "Confirm and create account");
        _status.Text = T(preview.CanCreate
            ? "Preview passed. Confirm to create."
            : "Account validation failed. Review the errors before retrying.");
    }
    /// <summary>
    /// Asks for confirmation, counting trial grants for a batch. It then posts the stored request
    /// with Confirmed true and the same operation ID. A cancel, or a post that throws, leaves
    /// _request and the button as they were, so the same operation can be confirmed again.
    /// </summary>
    private async Task Create()
    {
        if (_request is null) return;
        var rows = _request.Rows;
        // For example, three rows with one GrantTrial true give "Create 3 accounts? 1 will receive
        // a subscription trial."
        var trialCount = rows.Count(row => row.GrantTrial);
        var prompt = _previewIsBatch
            ? ClientLanguage.Format(trialCount > 0 ? "Create {0} accounts? {1} will receive a subscription trial." : "Create {0} accounts?", rows.Length, trialCount)
            : ClientLanguage.Format(rows[0].GrantTrial ? "Create account {0} with a subscription trial?" : "Create account {0}?", rows[0].Username);
        var confirmation = new MythConfirmDialog { Owner = this, Title = Title, Message = prompt, AcceptLabel = T("Confirm"), CancelLabel = T("Cancel") };
        if (confirmation.ShowDialog() != true) return;
        var result = await _api.AccountPostAsync<OwnerCreateUsersRequest, OwnerCreatedUsersResponse>("api/superadmin/accounts/create", _request with { Confirmed = true });
        _creating = true;
        _create.IsEnabled = false; _request = null;
        // Clear every security-sensitive UI input after a visible server response, whether
        // or not this response can disclose initial passwords again.
        _batch.Clear(); _password.Clear();
        // A repeat of a finished operation is reported as AlreadyCompleted, and no passwords are
        // shown for it.
        _status.Text = T(result.AlreadyCompleted ? "This batch was already completed. Passwords cannot be retrieved again."
            : result.Users.Any(user => user.InitialPassword is not null) ? "Accounts created. Save generated initial passwords securely now."
            : _previewIsBatch ? "Accounts created." : "Account created.");
        // Users without a generated password show an empty cell.
        _preview.ItemsSource = result.Users.Select(x => new { x.Username, InitialPassword = x.InitialPassword ?? "" }).ToArray();
        // Holds one tab-separated username and password line per generated password, under a
        // warning line. It is null for an already completed operation, so export then does
        // nothing.
        _resultDump = result.AlreadyCompleted ? null : "SoldaFen — sensitive initial credentials; keep private.\n" + string.Join("\n", result.Users.Where(x => x.InitialPassword is not null).Select(x => $"{x.Username}\t{x.InitialPassword}"));
        _creating = false;
    }
}
