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

    public MainWindow()
    {
        InitializeComponent();
        var address = ClientEndpointConfiguration.Resolve(Environment.GetEnvironmentVariable("SOLDAFEN_API_URL"), AppContext.BaseDirectory);
        _api = new SoldaFenApiClient(new HttpClient { BaseAddress = address });
        _shell = new ShellViewModel(_api, new AtomicReleasePackageInstaller(), _dialogs, ClientInstallation.DataRoot, PickImage,
            () => new InstallLocationDialog { Owner = this }.Choose());
        DataContext = _shell;
        Starlight.OpenRequested += (_, _) => new StarlightWindow(_api, !_shell.IsGuest && _shell.IsSessionStarted) { Owner = this }.ShowDialog();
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
        catch (Exception error) when (error is HttpRequestException or InvalidOperationException) { _dialogs.Error(error.Message); }
    }

    private void OnReset(object sender, RoutedEventArgs e) => new AccountWindow(_api, "reset") { Owner = this }.ShowDialog();

    private void OnAccount(object sender, RoutedEventArgs e)
    {
        if (_api.AccessToken is null || _shell.IsGuest && _shell.IsSessionStarted) { _dialogs.Error("Sign in with an account to continue."); return; }
        new AccountWindow(_api, "profile") { Owner = this }.ShowDialog();
    }

    private async void OnPayment(object sender, RoutedEventArgs e)
    {
        var payment = new PaymentViewModel(_api);
        var window = new PaymentWindow(payment) { Owner = this };
        await payment.RefreshAsync();
        window.ShowDialog();
        await _shell.RefreshCurrentUserAsync();
    }

    private void OnAdmin(object sender, RoutedEventArgs e)
    {
        if (!_shell.IsAdmin) return;
        new AdminWorkspaceWindow(_api, _dialogs, _shell.PermissionLevel) { Owner = this }.Show();
    }
}
