/*
 * Shows a vector moon-and-stars mark and, while active, layers a WebView2 scene over it that is
 * loaded from a local asset folder through a virtual host name. SetActiveAsync(true) creates the
 * browser on first use, restricts it, and keeps it hidden until the page posts "ready". SendState
 * then pushes the active flag and theme as JSON and decides which layer is visible. A failed
 * navigation, a crashed process, a "fallback" message or no "ready" within six seconds all call
 * Fallback. Fallback shows the vector again and releases the browser on the dispatcher.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SoldaFen.Client.Services;
namespace SoldaFen.Client.Views;

internal sealed class StarlightMark : Grid, IDisposable
{
	/// <summary>
	/// Navigation and message sources are compared against Origin + "/index.html" as an exact
	/// string.
	/// </summary>
	private const string Origin = "https://starlight.soldafen.invalid";

	private readonly Viewbox _fallback;

	private Microsoft.Web.WebView2.Wpf.WebView2? _browser;

	/// <summary>
	/// _failed is set only by Fallback and never cleared here, so after one failure SetActiveAsync
	/// never creates another browser.
	/// </summary>
	private bool _active, _ready, _failed, _disposed;

	public StarlightMark()
	{
        IsHitTestVisible = false; ClipToBounds = true;
        // Z-index 1 keeps the vector above the browser whenever both are visible.
        _fallback = CreateVector(); _fallback.MaxWidth = 166; _fallback.MaxHeight = 185; Children.Add(_fallback);
        Panel.SetZIndex(_fallback, 1);
	}

	public static Viewbox CreateVector()
	{
        var panel = new Grid { Width = 160, Height = 160 };
        // Each pair is a geometry resource key and a brush key. FindResource throws if a geometry
        // is missing, while the fill follows later brush changes through the resource reference.
        foreach (var (data, brush) in new[] { ("Starlight.Moon", "Brush.Starlight.Silver"), ("Starlight.Stars", "Brush.Starlight.Gold") })
        {
            var path = new System.Windows.Shapes.Path { Data = (System.Windows.Media.Geometry)System.Windows.Application.Current.FindResource(data) };
            path.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, brush); panel.Children.Add(path);
        }
        return new() { Child = panel, Stretch = System.Windows.Media.Stretch.Uniform, IsHitTestVisible = false };
	}

	public async Task SetActiveAsync(bool active)
	{
        // The requested state is stored before the early return.
        _active = active; if (_disposed || _failed) return;
        if (active && _browser is null)
        {
            // _browser is assigned before any await, so an overlapping call sees it and does not
            // create a second browser.
            var browser = _browser = new() { Focusable = false, Visibility = Visibility.Hidden, DefaultBackgroundColor = SceneBackground() };
            Children.Add(browser);
            try
            {
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldaFen", "StarlightBrowser"));
                // Dispose can run during either await, so _disposed is checked after each one.
                if (_disposed) return; await browser.EnsureCoreWebView2Async(env); if (_disposed) return;
                var core = browser.CoreWebView2; core.Settings.AreHostObjectsAllowed = false; core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false; core.Settings.IsStatusBarEnabled = false;
                core.NewWindowRequested += (_, e) => e.Handled = true;
                core.PermissionRequested += (_, e) => e.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny;
                core.DownloadStarting += (_, e) => e.Cancel = true;
                // Only the exact index URL may load, so links and redirects inside the scene are
                // cancelled.
                core.NavigationStarting += (_, e) => e.Cancel = e.Uri != Origin + "/index.html";
                core.NavigationCompleted += (_, e) => { if (!e.IsSuccess) Fallback(); };
                core.ProcessFailed += (_, _) => Fallback();
                core.WebMessageReceived += OnSceneMessage;
                // This maps the virtual host to the install's Assets/Starlight folder. The Deny
                // access kind keeps other origins from loading these files.
                core.SetVirtualHostNameToFolderMapping("starlight.soldafen.invalid", Path.Combine(ClientInstallation.ContentDirectory(), "Assets", "Starlight"), Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Deny);
                core.Navigate(Origin + "/index.html");
                // This call does not return until the six seconds have passed. An earlier "ready"
                // message has already shown the scene by then.
                await Task.Delay(TimeSpan.FromSeconds(6));
                if (!_ready && !_disposed) Fallback();
            }
            catch (Exception) { if (!_disposed) Fallback(); }
        }
        // Does nothing unless the page has reported ready.
        SendState();
	}

	public void UpdateTheme() => SendState();

	private void OnSceneMessage(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
	{
        // Messages from any other source are ignored.
        if (_disposed || e.Source != Origin + "/index.html") return;
        switch (e.TryGetWebMessageAsString())
        {
            case "ready": _ready = true; SendState(); break; case "fallback": Fallback(); break;
        }
	}

	private void SendState()
	{
        if (!_ready || _disposed || _browser?.CoreWebView2 is not { } core) return;
        try
        {
            // For example, an active scene in dark theme receives {"active":true,"light":false}.
            core.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(new { active = _active, light = ThemeSelection.IsLight }));
            // The browser is shown only while active, and the vector only while inactive.
            if (_browser is not null) { _browser.DefaultBackgroundColor = SceneBackground(); _browser.Visibility = _active ? Visibility.Visible : Visibility.Hidden; }
            _fallback.Visibility = _active ? Visibility.Hidden : Visibility.Visible;
        }
        catch (Exception) { Fallback(); }
	}

	/// <summary>
	/// Keeps the browser's default background matched to the theme.
	/// </summary>
	private static System.Drawing.Color SceneBackground() => ThemeSelection.IsLight ? System.Drawing.Color.FromArgb(240, 243, 247) : System.Drawing.Color.FromArgb(31, 42, 56);

	private void Fallback()
	{
        // Clearing _ready makes any later SendState return at once.
        if (_disposed) return; _failed = true; _ready = false; _fallback.Visibility = Visibility.Visible;
        // Release is queued rather than run inline, so the browser is not disposed while one of
        // its own event handlers is still running.
        Dispatcher.BeginInvoke(ReleaseBrowser);
	}

	private void ReleaseBrowser()
	{
        // Clearing _browser first makes repeated calls do nothing.
        if (_browser is not { } browser) return; _browser = null;
        if (browser.CoreWebView2 is { } core) core.WebMessageReceived -= OnSceneMessage;
        Children.Remove(browser); browser.Dispose();
	}

	/// <summary>
	/// The flag is set first so pending awaits and any queued Fallback exit without touching the
	/// browser.
	/// </summary>
	public void Dispose() { _disposed = true; ReleaseBrowser(); }
}
