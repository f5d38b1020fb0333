using System.IO;
using System.Windows;
using Microsoft.Win32;
using SoldaFen.Client.Services;
using SoldaFen.Client.ViewModels;
using SoldaFen.Contracts;
using SoldaFen.Infrastructure.Distribution;

namespace SoldaFen.Client;

/// <summary>
/// The client's main window: it resolves the server address, builds the API client and the shell
/// view model with its collaborators, and opens the account, admin, Starlight and payment windows.
/// </summary>
public partial class MainWindow : Window
{
    private readonly SoldaFenApiClient _api;
    private readonly ShellViewModel _shell;
    private readonly DialogService _dialogs = new();
    private readonly string _starlightState = Path.Combine(ClientInstallation.DataRoot, "starlight-expanded.txt");
    private bool _rememberStarlight;

    public MainWindow()
    {
        InitializeComponent();
        var address = ClientEndpointConfiguration.Resolve(Environment.GetEnvironmentVariable("SOLDAFEN_API_URL"), AppContext.BaseDirectory);
        _api = new SoldaFenApiClient(new HttpClient { BaseAddress = address });
        _shell = new ShellViewModel(_api, new AtomicReleasePackageInstaller(), _dialogs, ClientInstallation.DataRoot, PickImage,
            () => new InstallLocationDialog { Owner = this }.Choose());
        DataContext = _shell;
        Starlight.OpenRequested += (_, _) => new StarlightWindow(_api, !_shell.IsGuest && _shell.IsSessionStarted) { Owner = this }.ShowDialog();
        Loaded += async (_, _) => await ShowStarlightAsync();
        Closed += (_, _) => Starlight.Dispose();
    }

    /// <summary>
    /// Applies the owner's Starlight panel settings. A failed read keeps the panel as shipped: shown,
    /// expanded and without a toggle.
    /// </summary>
    private async Task ShowStarlightAsync()
    {
        StarlightPanelSettings panel;
        try { panel = await _api.GetStarlightPanelAsync(default); }
        catch (Exception) { await Starlight.SetRenderingAsync(true); return; }
        _rememberStarlight = panel.RememberLocalState;
        StarlightToggle.Visibility = panel.Enabled && panel.AllowCollapse ? Visibility.Visible : Visibility.Collapsed;
        var expanded = panel.DefaultExpanded;
        if (panel.AllowCollapse && panel.RememberLocalState && File.Exists(_starlightState) && bool.TryParse(File.ReadAllText(_starlightState), out var saved))
            expanded = saved;
        await SetStarlightAsync(panel.Enabled && expanded);
    }

    /// <summary>The panel renders only while it is shown.</summary>
    private async Task SetStarlightAsync(bool expanded)
    {
        Starlight.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        StarlightToggle.SetResourceReference(System.Windows.Controls.ContentControl.ContentProperty, expanded ? "UiText.Starlight.Collapse" : "UiText.Starlight.Expand");
        await Starlight.SetRenderingAsync(expanded);
    }

    private async void OnToggleStarlight(object sender, RoutedEventArgs e)
    {
        var expanded = Starlight.Visibility != Visibility.Visible;
        if (_rememberStarlight)
            try { Directory.CreateDirectory(ClientInstallation.DataRoot); File.WriteAllText(_starlightState, expanded.ToString()); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        await SetStarlightAsync(expanded);
    }

    private string? PickImage()
    {
        var dialog = new OpenFileDialog { Filter = "PNG / JPEG / WebP (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp", CheckFileExists = true };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        await _shell.LoginAsync(Username.Text, Password.Password);
        Password.Clear();
    }

    private async void OnGuest(object sender, RoutedEventArgs e) => await _shell.StartGuestAsync();

    private async void OnNavigate(object sender, RoutedPropertyChangedEventArgs<object> e) => await _shell.SelectAsync(e.NewValue as NavigationNode);

    private async void OnRegister(object sender, RoutedEventArgs e)
    {
        try
        {
            var settings = await _api.GetPublicSettingsAsync();
            if (settings.RegistrationMode is PublicRegistrationMode.Closed or null) { _dialogs.Error("Registration is disabled."); return; }
            new AccountWindow(_api, "register", settings.RegistrationMode.Value) { Owner = this }.ShowDialog();
        }
        catch (Exception error) when (error is HttpRequestException or InvalidOperationException or TaskCanceledException) { _dialogs.Error(error.Message); }
    }

    private async void OnReset(object sender, RoutedEventArgs e) => await ShowAccountWindowAsync(new AccountWindow(_api, "reset") { Owner = this });

    private async void OnAccount(object sender, RoutedEventArgs e)
    {
        if (_api.AccessToken is null || _shell.IsGuest && _shell.IsSessionStarted) { _dialogs.Error("Sign in with an account to continue."); return; }
        await ShowAccountWindowAsync(new AccountWindow(_api, "profile") { Owner = this });
    }

    /// <summary>The server ends the session after a reset, a password change or an email change, so the shell signs out.</summary>
    private async Task ShowAccountWindowAsync(AccountWindow window)
    {
        window.ShowDialog();
        if (window.SessionChanged) await _shell.SignOutAsync();
    }

    private async void OnPayment(object sender, RoutedEventArgs e)
    {
        var payment = new PaymentViewModel(_api);
        var window = new PaymentWindow(payment) { Owner = this };
        await payment.RefreshAsync();
        window.ShowDialog();
        try { await _shell.RefreshCurrentUserAsync(); }
        catch (Exception error) when (error is HttpRequestException or InvalidOperationException or TaskCanceledException) { _dialogs.Error(error.Message); }
    }

    private void OnAdmin(object sender, RoutedEventArgs e)
    {
        if (!_shell.IsAdmin) return;
        new AdminWorkspaceWindow(_api, _dialogs, _shell.PermissionLevel) { Owner = this }.Show();
    }
}
