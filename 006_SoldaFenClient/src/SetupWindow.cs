/*
 * Builds a fixed-width dark window whose one button runs the install on a worker thread while a
 * progress bar and a status line report back. The click handler resolves the server address, runs
 * ClientInstallation.InstallSetup off the UI thread, and then writes either a success line or the
 * caught exception's message into the status text. MakeButton replaces the stock button template
 * with a rounded Border whose background follows the button's Background, so swapping that
 * property on mouse enter and leave gives the hover effect.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SoldaFen.Client.Services;

namespace SoldaFen.Client;

/// <summary>
/// The installer window shown when the program runs as SoldaFen-Setup: it installs the client into
/// the user's profile with a progress bar. MakeButton gives the setup and uninstall windows their
/// shared flat button.
/// </summary>
internal sealed class SetupWindow : Window
{
    private static readonly Color Ink = Color.FromRgb(18, 18, 18), Paper = Color.FromRgb(245, 245, 245),
        Ivory = Color.FromRgb(232, 226, 214), IvoryHover = Color.FromRgb(244, 240, 232);
    /// <summary>
    /// Maximum is 1, so reported progress is read as a fraction: a value of 0.25 fills a quarter of
    /// the bar.
    /// </summary>
    private readonly ProgressBar _progress = new() { Height = 6, Maximum = 1, Margin = new Thickness(0, 20, 0, 12) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };

    public SetupWindow()
    {
        Title = "SoldaFen"; Width = 520; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen; ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Ink); Foreground = new SolidColorBrush(Paper);
        var install = MakeButton(ClientLanguage.Text("Install SoldaFen"), Ivory, Ink, IvoryHover);
        install.MinHeight = 44;
        install.Click += async (_, _) =>
        {
            // Disabled first so a second click cannot start another install while one runs; it is
            // re-enabled only on a caught failure, so after success it stays off.
            install.IsEnabled = false;
            _status.Text = ClientLanguage.Text("Installing…");
            // Progress<T> captures the UI thread's context when it is created here, so reports
            // raised inside Task.Run are posted back to the UI thread before they touch the bar.
            var progress = new Progress<double>(value => _progress.Value = value);
            // The address is resolved on the UI thread before the install starts and is handed
            // over as an absolute URI string.
            var address = ClientEndpointConfiguration.Resolve(Environment.GetEnvironmentVariable("SOLDAFEN_API_URL"), AppContext.BaseDirectory).AbsoluteUri;
            try
            {
                await Task.Run(() => ClientInstallation.InstallSetup(address, progress));
                _status.Text = ClientLanguage.Text("SoldaFen is installed. Start it from the desktop shortcut.");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Only I/O, access and invalid-operation failures are caught; their message
                // becomes the status text and the button comes back for a retry.
                _status.Text = exception.Message;
                install.IsEnabled = true;
            }
        };
        Content = new StackPanel
        {
            Margin = new Thickness(32),
            Children = { new TextBlock { Text = ClientLanguage.Text("Install SoldaFen"), FontSize = 28, Margin = new Thickness(0, 0, 0, 20) }, install, _progress, _status }
        };
    }

    /// <summary>A flat button in the given colours that takes the hover colour under the mouse.</summary>
    public static Button MakeButton(string text, Color background, Color foreground, Color hover)
    {
        var normal = new SolidColorBrush(background); normal.Freeze();
        var lit = new SolidColorBrush(hover); lit.Freeze();
        var border = new FrameworkElementFactory(typeof(Border));
        // Bound to the templated button's Background, so the mouse handlers below recolour the
        // border just by changing that property.
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding(nameof(Background)) { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        border.SetValue(Border.PaddingProperty, new Thickness(16, 8, 16, 8));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        var button = new Button
        {
            Content = text, Background = normal, Foreground = new SolidColorBrush(foreground), Cursor = Cursors.Hand,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = border }
        };
        button.MouseEnter += (_, _) => button.Background = lit;
        button.MouseLeave += (_, _) => button.Background = normal;
        return button;
    }
}
