/*
 * Hosts the admin workspace window. The constructor routes the API client's second-factor
 * challenge to a modal code prompt. It also builds the view model with three file-picker
 * callbacks, and adds a Starlight tab for the Admin and SuperAdmin levels. Button handlers open
 * file or folder dialogs and pass the chosen path to view-model methods. The authenticator-device
 * handlers call the API client directly and share state through the PendingDeviceId,
 * ApprovalDeviceId and DeviceSecret boxes, so the ID that BeginDevice fills is the one that
 * ConfirmDevice and RevokeDevice later parse.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SoldaFen.Client.Services;
using SoldaFen.Client.ViewModels;
using SoldaFen.Contracts;
using SoldaFen.Client.Views;
using System.Net.Http.Json;
using System.Text.Json;

namespace SoldaFen.Client;

public partial class AdminWorkspaceWindow : Window
{
    private readonly SoldaFenApiClient _api;
    private readonly IDialogService _dialogs;
    private readonly AdminWorkspaceViewModel _viewModel;

    /// <summary>
    /// Subscription mode needs an exact, case-sensitive match on the mode string; a null
    /// PlatformMode gives false, and the accounts dialog is modal and owned by this window.
    /// </summary>
    private void OnCreateAccounts(object sender, RoutedEventArgs e)
        => new OwnerAccountsWindow(_api, _viewModel.PlatformMode?.Mode == "Subscription") { Owner = this }.ShowDialog();

    public AdminWorkspaceWindow(SoldaFenApiClient api, IDialogService dialogs, int permissionLevel, bool loadData = true)
    {
        InitializeComponent();
        _api = api;
        _dialogs = dialogs;
        // This is set before the view model is built and before any load starts, so any request
        // that needs a second factor can prompt; cancelling the prompt hands null back to the API
        // client.
        api.AuthenticatorChallengeProvider = () =>
        {
            var prompt = new AuthenticatorCodeWindow(this);
            return prompt.ShowDialog() == true ? prompt.Challenge : null;
        };
        // The three pickers are passed as delegates, and each returns the chosen path or null when
        // the user cancels.
        _viewModel = new(api, dialogs, PickPackage, permissionLevel, PickImage, PickReleaseManifest);
        DataContext = _viewModel;
        // Setting the selection may raise OnLanguageChanged, which uses _viewModel, so this runs
        // after the view model is created.
        AdminLanguage.SelectedValue = ClientLanguage.Current;
        // Only Admin and SuperAdmin get the Starlight tab. SuperAdmin is passed to the view as true.
        if (permissionLevel is (int)SoldaFen.Domain.Enums.PermissionLevel.Admin or (int)SoldaFen.Domain.Enums.PermissionLevel.SuperAdmin)
        {
            var starlight = new Views.StarlightAdminView(api, permissionLevel == (int)SoldaFen.Domain.Enums.PermissionLevel.SuperAdmin);
            var starlightTab = new TabItem { Content = starlight };
            starlightTab.SetResourceReference(HeaderedContentControl.HeaderProperty, "UiText.Starlight.AdminTitle");
            WorkspaceTabs.Items.Add(starlightTab);
            // The Starlight view is disposed when this window closes, which ties its lifetime to
            // the window.
            Closed += (_, _) => starlight.Dispose();
        }
        // With loadData false nothing is fetched; otherwise the view model loads only once the
        // window raises Loaded.
        if (loadData) Loaded += async (_, _) => await _viewModel.LoadAsync();
    }

    private async void OnUploadShowcase(object sender, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Filter = "HTML / ZIP (*.html;*.htm;*.zip)|*.html;*.htm;*.zip", CheckFileExists = true };
        if (d.ShowDialog(this) == true)
            await _viewModel.UploadShowcaseAsync(d.FileName);
    }

    private void OnPreviewShowcase(object sender, RoutedEventArgs e)
    {
        var app = _viewModel.SelectedApplication;
        // The preview opens only for a showcase item that has an uploaded page; anything else,
        // including no selection, gets the error dialog.
        if (app is { ContentType: (int)SoldaFen.Domain.Enums.ContentType.Showcase, HasShowcasePage: true })
        {
            var v = new ShowcaseView();
            v.SetPreview(_api, app);
            // The preview is a fixed 1060 by 760 modal window owned by this one and titled with
            // the application name.
            new Window
            {
                Owner = this,
                Title = app.Name,
                Width = 1060,
                Height = 760,
                Content = v
            }.ShowDialog();
        }
        else _dialogs.Error(ClientLanguage.Text("Save a draft and upload a valid web page first."));
    }

    private string? PickPackage()
    {
        var d = new OpenFileDialog
        {
            Filter = $"{ClientLanguage.Text("ZIP package")} (*.zip)|*.zip",
            CheckFileExists = true
        };
        return d.ShowDialog(this) == true ? d.FileName : null;
    }

    private string? PickImage()
    {
        var d = new OpenFileDialog
        {
            Filter = $"{ClientLanguage.Text("Catalog image")} (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
            CheckFileExists = true
        };
        return d.ShowDialog(this) == true ? d.FileName : null;
    }

    private string? PickReleaseManifest()
    {
        var d = new OpenFileDialog
        {
            Filter = $"{ClientLanguage.Text("AppFolder release descriptor")} (release.json)|release.json|" +
                     $"{ClientLanguage.Text("JSON file")} (*.json)|*.json",
            CheckFileExists = true
        };
        return d.ShowDialog(this) == true ? d.FileName : null;
    }

    private async void OnScanCandidates(object sender, RoutedEventArgs e)
    {
        var d = new OpenFolderDialog();
        if (d.ShowDialog(this) == true)
            await _viewModel.ScanCandidatesAsync(d.FolderName);
    }

    private async void OnApplyCandidate(object sender, RoutedEventArgs e)
        => await _viewModel.ApplySelectedCandidateAsync();

    private async void OnUploadCandidateImages(object sender, RoutedEventArgs e)
        => await _viewModel.UploadCandidateMediaAsync();

    private async void OnExportProduct(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "SoldaFen handoff (*.zip)|*.zip",
            FileName = "host-product.handoff.zip",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) == true)
            await _viewModel.ExportCurrentProductAsync(dialog.FileName);
    }

    /// <summary>
    /// The index goes straight to the TabControl; when the Starlight tab is added, it is the last
    /// item.
    /// </summary>
    public void SelectTabForCapture(int index) => WorkspaceTabs.SelectedIndex = index;

    private async void BeginDevice(object sender, RoutedEventArgs e)
    {
        try
        {
            // A blank or malformed approver ID becomes null instead of throwing.
            var approverId = Guid.TryParse(ApprovalDeviceId.Text, out var parsed) ? parsed : (Guid?)null;
            var result = await _api.BeginAuthenticatorDeviceAsync(new(DeviceName.Text,
                RecoveryGrant.Password, approverId, ApprovalCode.Password));
            // The new device ID stays in PendingDeviceId for the later confirm or revoke, and the
            // Base32 secret is shown for import into an authenticator.
            PendingDeviceId.Text = result.DeviceId.ToString();
            DeviceSecret.Text = result.Base32Secret;
            DeviceStatus.Text = $"请在 {result.ExpiresAtUtc.LocalDateTime:g} 前导入密钥并确认。密钥仅本次显示。";
            // The recovery grant and approval code are cleared only on success; on any failure
            // they stay, and the exception message replaces the status.
            RecoveryGrant.Clear();
            ApprovalCode.Clear();
        }
        catch (Exception exception) { DeviceStatus.Text = exception.Message; }
    }

    private async void ConfirmDevice(object sender, RoutedEventArgs e)
    {
        try
        {
            // Guid.Parse throws on an empty or malformed PendingDeviceId, and the catch then shows
            // that message; on success the secret and code are cleared and the list reloads.
            await _api.ConfirmAuthenticatorDeviceAsync(Guid.Parse(PendingDeviceId.Text), ConfirmationCode.Password);
            DeviceSecret.Clear(); ConfirmationCode.Clear();
            DeviceStatus.Text = "设备已确认，可以使用。";
            await RefreshDevices();
        }
        catch (Exception exception) { DeviceStatus.Text = exception.Message; }
    }

    private async void RefreshDevicesClick(object sender, RoutedEventArgs e)
    {
        try { await RefreshDevices(); }
        catch (Exception exception) { DeviceStatus.Text = exception.Message; }
    }

    /// <summary>
    /// This catches its own errors, so a failed refresh after a successful confirm or revoke
    /// replaces the success status with the error message instead of throwing.
    /// </summary>
    private async Task RefreshDevices()
    {
        try { DeviceList.ItemsSource = await _api.GetAuthenticatorDevicesAsync(); }
        catch (Exception exception) { DeviceStatus.Text = exception.Message; }
    }

    private async void RevokeDevice(object sender, RoutedEventArgs e)
    {
        try
        {
            // The device in PendingDeviceId is revoked with approval from the device in
            // ApprovalDeviceId and its code; both IDs must parse or the catch reports the format
            // error.
            await _api.RevokeAuthenticatorDeviceAsync(
                Guid.Parse(PendingDeviceId.Text), Guid.Parse(ApprovalDeviceId.Text), ApprovalCode.Password);
            ApprovalCode.Clear(); DeviceSecret.Clear();
            DeviceStatus.Text = "服务器已撤销指定设备。";
            await RefreshDevices();
        }
        catch (Exception exception) { DeviceStatus.Text = exception.Message; }
    }

    private async void InviteAdminDevice(object sender, RoutedEventArgs e)
    {
        try
        {
            var grant = await _api.InviteAdminDeviceAsync(
                Guid.Parse(AdminInviteUserId.Text), Guid.Parse(ApprovalDeviceId.Text), ApprovalCode.Password);
            // The grant token reuses the DeviceSecret box for display.
            DeviceSecret.Text = grant.GrantToken;
            ApprovalCode.Clear();
            DeviceStatus.Text = "此一次性邀请凭据只展示一次，请安全地交给目标 Admin。";
        }
        catch (Exception exception) { DeviceStatus.Text = exception.Message; }
    }

    /// <summary>
    /// Generated columns take their SortMemberPath from the property name, and RefreshColumnHeaders
    /// later uses it as the translation key.
    /// </summary>
    private void OnAutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // UsersGrid hides Id and AuditGrid hides OperatorUserId. Every other generated column gets a
        // header translated from its property name.
        if ((sender == UsersGrid && e.PropertyName == "Id") ||
            (sender == AuditGrid && e.PropertyName == "OperatorUserId"))
            e.Cancel = true;
        else e.Column.Header = ClientLanguage.Text(e.PropertyName);
    }

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selection without a string value, such as a cleared selection, changes nothing.
        if (AdminLanguage.SelectedValue is not string code) return;
        // The language is set first so the label and header refreshes below read text in the new
        // language.
        ClientLanguage.Set(code);
        _viewModel.RefreshContentTypeLabels();
        RefreshColumnHeaders(this);
    }

    /// <summary>
    /// This recurses depth-first through the visual tree. In each DataGrid, only columns with a
    /// plain string header and a sort path are retranslated, keyed by that path, so columns with
    /// custom header content keep it.
    /// </summary>
    private static void RefreshColumnHeaders(System.Windows.DependencyObject root)
    {
        if (root is DataGrid grid)
            foreach (var column in grid.Columns)
                if (column.Header is string && !string.IsNullOrWhiteSpace(column.SortMemberPath))
                    column.Header = ClientLanguage.Text(column.SortMemberPath);
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
            RefreshColumnHeaders(System.Windows.Media.VisualTreeHelper.GetChild(root, index));
    }
}
