/*
 * Shows a showcase web package for the selected or previewed application inside an embedded
 * WebView2 browser. When the control becomes visible or the shell's selection changes, ReloadAsync
 * downloads the package, unpacks it into a local cache folder named by the package's SHA-256 hash,
 * maps a per-application virtual host name to that folder and navigates there. The browser is set
 * up lazily on the first load, after which navigation is limited to HTTPS on the current virtual
 * host, and new windows, downloads and permissions are refused. One shared cancellation source
 * lets a newer load, hiding or unloading abandon the running one.
 */
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using SoldaFen.Application.Services;
using SoldaFen.Client.Services;
using SoldaFen.Client.ViewModels;
using SoldaFen.Contracts;

namespace SoldaFen.Client.Views;

public sealed class ShowcaseView : UserControl
{
    private readonly Microsoft.Web.WebView2.Wpf.WebView2 _browser = new();
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new(12) };
    private readonly Button _retry = new() { Margin = new(12, 0, 12, 12), HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// Tracked so its PropertyChanged handler can be removed when the DataContext changes.
    /// </summary>
    private ShellViewModel? _shell;
    /// <summary>
    /// Preview values, when set, take precedence over the shell's api and selected application.
    /// </summary>
    private SoldaFenApiClient? _previewApi;
    private ApplicationResponse? _previewApplication;
    /// <summary>
    /// Belongs to the load in progress; each ReloadAsync cancels and replaces it.
    /// </summary>
    private CancellationTokenSource? _load;
    /// <summary>
    /// Shared browser initialization task, so several loads await one setup.
    /// </summary>
    private Task? _initialize;
    /// <summary>
    /// Virtual host of the current mapping; the navigation filter reads it at navigation time, so
    /// after a switch only the new host is allowed.
    /// </summary>
    private string? _host;
    /// <summary>
    /// Key of the loaded showcase in the form "{Id}:{ShowcaseRevision}", used to skip repeated
    /// reloads of the same content.
    /// </summary>
    private string? _selection;

    public ShowcaseView()
    {
        DockPanel root = new();
        TextBlock warning = new() { Margin = new(12), TextWrapping = TextWrapping.Wrap };
        warning.SetResourceReference(TextBlock.TextProperty, "UiText.Showcase.Only");
        DockPanel.SetDock(warning, Dock.Top);
        root.Children.Add(warning);
        StackPanel status = new();
        status.Children.Add(_message);
        status.Children.Add(_retry);
        _retry.SetResourceReference(ContentControl.ContentProperty, "UiText.Showcase.Retry");
        _retry.Click += async (_, _) => await ReloadAsync(true);
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        root.Children.Add(_browser);
        Content = root;
        DataContextChanged += (_, _) =>
        {
            // Unsubscribing the old shell keeps it from triggering reloads and avoids doubled
            // handlers when the same shell is set again.
            if (_shell is not null) _shell.PropertyChanged -= OnShellChanged;
            _shell = DataContext as ShellViewModel;
            if (_shell is not null) _shell.PropertyChanged += OnShellChanged;
        };
        IsVisibleChanged += async (_, _) =>
        {
            if (IsVisible) await ReloadAsync();
            else
            {
                // Clearing _selection makes the next show load again even for the same
                // application, and the blank page drops the old content.
                _load?.Cancel();
                _selection = null;
                _browser.CoreWebView2?.Navigate("about:blank");
            }
        };
        // A second call for the same selection returns early because of the _selection check.
        Loaded += async (_, _) => { if (IsVisible) await ReloadAsync(); };
        Unloaded += (_, _) => _load?.Cancel();
    }

    /// <summary>
    /// Stores the values only; they take effect on the next ReloadAsync.
    /// </summary>
    public void SetPreview(SoldaFenApiClient api, ApplicationResponse application)
    {
        _previewApi = api;
        _previewApplication = application;
    }

    private async void OnShellChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ShellViewModel.IsShowcaseSelected) or nameof(ShellViewModel.SelectedApplication) && IsVisible) await ReloadAsync();
    }

    private async Task InitializeBrowserAsync()
    {
        // Uses a dedicated browser profile folder under the user's local application data.
        string user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldaFen", "ShowcaseBrowser");
        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(userDataFolder: user);
        await _browser.EnsureCoreWebView2Async(environment);
        CoreWebView2 web = _browser.CoreWebView2!;
        web.Settings.AreHostObjectsAllowed = false;
        web.Settings.IsWebMessageEnabled = false;
        web.Settings.AreDevToolsEnabled = false;
        web.Settings.AreDefaultContextMenusEnabled = false;
        web.Settings.IsStatusBarEnabled = false;
        web.NavigationStarting += (_, e) =>
        {
            // Allowed so the blanking navigations in ReloadAsync and on hide are not cancelled.
            if (e.Uri == "about:blank") return;
            // For example, https to the current host passes, while http, a relative or malformed
            // URI, or any other host is cancelled.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? target) || target.Scheme != Uri.UriSchemeHttps || target.Host != _host) e.Cancel = true;
        };
        // Marking the request handled without supplying a window suppresses the popup.
        web.NewWindowRequested += (_, e) => e.Handled = true;
        web.DownloadStarting += (_, e) => e.Cancel = true;
        web.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        web.NavigationCompleted += (_, e) =>
        {
            // A navigation cancelled by a newer one is no failure; a real failure offers Retry.
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled && IsVisible)
            {
                _message.Text = ClientLanguage.Text("Web page could not be loaded. Retry or contact the administrator.");
                _retry.Visibility = Visibility.Visible;
            }
        };
    }

    private async Task ReloadAsync(bool force = false)
    {
        // Preview data wins; otherwise the shell's current selection is used.
        ApplicationResponse? app = _previewApplication ?? _shell?.SelectedApplication;
        SoldaFenApiClient? api = _previewApi ?? _shell?.Api;
        // Only applications of the Showcase content type are loaded, and only while the control is
        // visible.
        if (app?.ContentType != (int)SoldaFen.Domain.Enums.ContentType.Showcase || api is null || !IsVisible) return;
        // A new ShowcaseRevision changes the key, so a republished package reloads even for the
        // same application.
        string selection = $"{app.Id}:{app.ShowcaseRevision}";
        // The Retry button passes force to bypass the unchanged-selection check.
        if (!force && _selection == selection) return;
        _selection = selection;
        // The token is captured locally so later checks refer to this load even after a newer one
        // replaces _load.
        _load?.Cancel(); _load?.Dispose(); _load = new(); CancellationToken ct = _load.Token;
        _browser.CoreWebView2?.Navigate("about:blank");
        _message.Text = ClientLanguage.Text("Loading web page...");
        _retry.Visibility = Visibility.Collapsed;
        try
        {
            // The second argument is true exactly when a preview api has been set.
            byte[] bytes = await api.GetShowcasePackageAsync(app.Id, _previewApi is not null, ct);
            // The package is parsed on the thread pool to keep the UI responsive.
            IReadOnlyDictionary<string, byte[]> package = await Task.Run(() => ShowcasePackage.Read(bytes), ct);
            // Identical package bytes give the same lowercase hex hash, so they share one cache
            // folder.
            string hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldaFen", "ShowcaseCache", hash);
            // The marker is written only after every file, so a folder left half-written by
            // cancellation or failure is extracted again.
            if (!File.Exists(Path.Combine(directory, ".complete")))
            {
                Directory.CreateDirectory(directory);
                // The trailing separator stops a folder such as "...\ab" from prefix-matching a
                // sibling like "...\abc".
                string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)) + Path.DirectorySeparatorChar;
                foreach (var file in package)
                {
                    ct.ThrowIfCancellationRequested();
                    // Entry keys use forward slashes; a key such as "../x" resolves outside root
                    // and is rejected below.
                    string output = Path.GetFullPath(Path.Combine(directory, file.Key.Replace('/', Path.DirectorySeparatorChar)));
                    if (!output.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Showcase package contains an invalid file path.");
                    Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                    await File.WriteAllBytesAsync(output, file.Value, ct);
                }
                await File.WriteAllTextAsync(Path.Combine(directory, ".complete"), hash, ct);
            }
            // If initialization fails, the task is cleared so a later load tries again instead of
            // rethrowing the old failure.
            _initialize ??= InitializeBrowserAsync();
            try { await _initialize; }
            catch { _initialize = null; throw; }
            // A newer load may have started while initialization was awaited.
            ct.ThrowIfCancellationRequested();
            // Removes the previous mapping so only one virtual host points at a cache folder.
            if (_host is not null) _browser.CoreWebView2.ClearVirtualHostNameToFolderMapping(_host);
            // The host comes from the application id, and the .invalid suffix cannot resolve to a
            // real site.
            _host = $"p-{app.Id:N}.soldafen.invalid";
            _browser.CoreWebView2.SetVirtualHostNameToFolderMapping(_host, directory, CoreWebView2HostResourceAccessKind.DenyCors);
            _browser.CoreWebView2.Navigate($"https://{_host}/index.html");
            _message.Text = string.Empty;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // A failure after cancellation belongs to a superseded load and must not overwrite its
            // message.
            if (ct.IsCancellationRequested) return;
            // Clearing the key lets the next visibility or selection event try again, not only
            // Retry.
            _selection = null;
            _message.Text = ClientLanguage.Text("Web page could not be loaded. Retry or contact the administrator.") + "\n" + ex.Message;
            _retry.Visibility = Visibility.Visible;
        }
    }
}
