/*
 * Starts the WPF client in one of several launch modes: removing local data, uninstalling, running
 * setup, or handing off from a package launch. Each of these ends in Shutdown once its window or
 * work is done. Otherwise the client runs normally: it refreshes the desktop shortcut for a
 * profile copy, creates a per-session named mutex, and applies the theme and localized system
 * text. It then gives icon-less windows the brand icon and shows the main window plus a tray icon
 * that restores it. The mutex, the tray icon and its image are kept in fields so that OnExit can
 * dispose them.
 */
using System.Drawing;
using System.Runtime;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;
using SoldaFen.Client.Services;
using SoldaFen.DesignSystem.Dialogs;

namespace SoldaFen.Client;

public partial class App : System.Windows.Application
{
    private static readonly Uri ShellIconUri =
        new("pack://application:,,,/SoldaFen.Client;component/Assets/SoldaFen.ico");

    private NotifyIcon? _notificationIcon;
    private Icon? _notificationImage;
    private System.Threading.Mutex? _runningMutex;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // This matches only when the one and only argument is exactly this flag, compared
        // case-sensitively; the exit code is 0 on success and 1 after the error dialog.
        if (e.Args is ["--remove-local-data"])
        {
            try
            {
                await ClientInstallation.RemoveLocalDataAsync();
                Shutdown(0);
            }
            catch (Exception exception)
            {
                new MythErrorDialog { Title = "SoldaFen", Message = exception.Message,
                    AcceptLabel = ClientLanguage.Text("OK") }.ShowDialog();
                Shutdown(1);
            }
            return;
        }

        // Unlike the flag above, this one may appear anywhere among the arguments, and case is
        // ignored.
        if (e.Args.Any(arg => string.Equals(arg, "--uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            new UninstallWindow().ShowDialog();
            Shutdown(0);
            return;
        }

        // These checks run in order, so a setup launch is handled before any package-launch check.
        if (ClientInstallation.IsSetupLaunch)
        {
            new SetupWindow().ShowDialog();
            Shutdown(0);
            return;
        }

        if (ClientInstallation.IsPackageLaunch)
        {
            try
            {
                // If a client is already running, nothing is deployed or launched, and this
                // process just exits.
                if (!ClientInstallation.IsClientRunning())
                {
                    if (ClientInstallation.NeedsDeploy())
                    {
                        var handoff = new PackageHandoffWindow();
                        handoff.Show();
                        // Yielding at Render priority lets the handoff window paint first, and the
                        // deployment runs on a pool thread, so the window stays responsive.
                        await Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.Render);
                        await Task.Run(ClientInstallation.DeployFromPackage);
                        handoff.Close();
                    }
                    // The profile copy is launched after deployment, or straight away when no
                    // deployment is needed.
                    ClientInstallation.LaunchProfileCopy();
                }
                Shutdown(0);
            }
            catch (Exception exception)
            {
                new MythErrorDialog { Title = "SoldaFen", Message = exception.Message,
                    AcceptLabel = ClientLanguage.Text("OK") }.ShowDialog();
                Shutdown(1);
            }
            return;
        }

        // Running from the install: keep its desktop shortcut pointing at this copy.
        if (ClientInstallation.IsProfileCopy)
            ClientInstallation.EnsureDesktopShortcut();

        // Named Local (per-session): a second login session may run its own
        // client instead of being told the first one is open.
        _runningMutex = new(false, @"Local\SoldaFen.Client.Running");

        // The palette follows the Windows app theme, also when it changes while the client runs.
        ThemeSelection.Apply();
        // Dispatcher.Invoke makes Apply run on the UI thread, whichever thread raises the
        // preference event.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, _) => Dispatcher.Invoke(ThemeSelection.Apply);

        // Ensure system dialogs (OpenFileDialog, MessageBox, ...) are localized
        WpfUiText.Apply(ClientLanguage.Current);

        // Every window inherits the official SoldaFen icon: windows that do
        // not declare one get the shared brand mark. Own icons are left
        // untouched.
        var brandIcon = (BitmapImage)FindResource("SoldaFenAppIcon");
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, args) =>
            {
                // Acting only when the window is the original source limits this to the window's
                // own Loaded event.
                if (sender == args.OriginalSource && sender is Window w && w.Icon is null)
                    w.Icon = brandIcon;
            }));

        try
        {
            MainWindow = new MainWindow();
            MainWindow.Show();

            using Stream iconStream = GetResourceStream(ShellIconUri).Stream;
            // The .ico is read at the system small-icon size, so the tray gets the matching frame.
            _notificationImage = new(iconStream, SystemInformation.SmallIconSize);
            _notificationIcon = new NotifyIcon
            {
                Icon = _notificationImage,
                Text = "SoldaFen",
            };
            _notificationIcon.MouseClick += (_, args) =>
            {
                if (args.Button != MouseButtons.Left) return;

                // A minimized main window is restored before it is activated, so a left click
                // brings it back on screen.
                if (MainWindow.WindowState == WindowState.Minimized)
                    SystemCommands.RestoreWindow(MainWindow);
                MainWindow.Activate();
            };
            _notificationIcon.Visible = true;
        }
        catch (Exception exception) when (exception is System.IO.IOException or System.Text.Json.JsonException or InvalidOperationException or KeyNotFoundException)
        {
            // Only these exception types become an error dialog and exit code 1; others are not
            // caught here.
            new MythErrorDialog
            {
                Title = "SoldaFen",
                Message = exception.Message,
                AcceptLabel = ClientLanguage.Text("OK"),
            }.ShowDialog();
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _runningMutex?.Dispose();
        // Disposing the NotifyIcon removes it from the tray before the icon image it uses is
        // disposed.
        _notificationIcon?.Dispose();
        _notificationImage?.Dispose();
        base.OnExit(e);
    }
}
