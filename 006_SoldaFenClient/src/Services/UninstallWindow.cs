/*
 * Shows a borderless dialog with two removal choices: the program only, or the program together
 * with its managed apps and data. Both buttons go through RunAsync, and the _busy flag makes a
 * second click, or Cancel, do nothing while a removal is running. The whole layout is built in
 * code as one vertical stack, and WideButton wraps SetupWindow.MakeButton with a two-line caption.
 * Removal errors appear in the status line and the window stays open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SoldaFen.Contracts;

namespace SoldaFen.Client.Services;

/// <summary>
/// Detail-level choice for client removal. The program can be deleted without
/// first cataloging every registered app's directory; selecting the larger
/// destructive choice performs enumeration before asking for confirmation.
/// </summary>
internal sealed class UninstallWindow : Window
{
    /// <summary>
    /// Fixed palette for the window and the three buttons; Ink and Paper double as caption colors
    /// on the Ivory and Stone buttons.
    /// </summary>
    private static readonly Color Ink = Color.FromRgb(18, 18, 18);
    private static readonly Color Ivory = Color.FromRgb(232, 226, 214);
    private static readonly Color IvoryHover = Color.FromRgb(244, 240, 232);
    private static readonly Color Stone = Color.FromRgb(44, 44, 44);
    private static readonly Color StoneHover = Color.FromRgb(58, 58, 58);
    private static readonly Color Paper = Color.FromRgb(245, 245, 245);
    private static readonly Color Mute = Color.FromRgb(168, 168, 168);
    private readonly TextBlock _status;
    /// <summary>
    /// Set for the whole of RunAsync and cleared in its finally block; RunAsync and the Cancel
    /// handler both check it.
    /// </summary>
    private bool _busy;

    public UninstallWindow()
    {
        Title = "SoldaFen";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        // With no title bar there is nothing to drag, which is why the constructor ends with a
        // DragMove handler.
        WindowStyle = WindowStyle.None;
        Background = new SolidColorBrush(Ink);
        Foreground = new SolidColorBrush(Paper);
        FontFamily = new FontFamily("Segoe UI");

        Image icon = new()
        {
            Width = 84,
            Height = 84,
            HorizontalAlignment = HorizontalAlignment.Left,
            Source = ClientInstallation.UninstallIconSource()
        };
        TextBlock title = new()
        {
            Text = ClientLanguage.Text("Uninstall SoldaFen"),
            FontSize = 28,
            Foreground = new SolidColorBrush(Paper),
            Margin = new Thickness(0, 18, 0, 0)
        };
        TextBlock note = new()
        {
            Text = ClientLanguage.Text("Choose what to remove. Downloaded apps can stay in place."),
            Margin = new Thickness(0, 10, 0, 18),
            Foreground = new SolidColorBrush(Mute),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14
        };
        // This button is created before keepApps but added to the panel after it, so it appears
        // second; its top margin separates it from keepApps.
        Button everything = WideButton(
            ClientLanguage.Text("Remove program and managed data"),
            ClientLanguage.Text("Review which apps and local data will be removed."),
            Stone,
            Paper,
            StoneHover);
        everything.Margin = new Thickness(0, 10, 0, 0);
        // The async lambda becomes an async void handler, so RunAsync must catch its own
        // exceptions, and it does.
        everything.Click += async (_, _) => await RunAsync(removeEverything: true);

        Button keepApps = WideButton(
            ClientLanguage.Text("Remove program only"),
            ClientLanguage.Text("Delete SoldaFen and keep downloaded apps and personal data."),
            Ivory,
            Ink,
            IvoryHover);
        // Pressing Enter picks the less destructive choice.
        keepApps.IsDefault = true;
        keepApps.Click += async (_, _) => await RunAsync(removeEverything: false);

        // The empty note makes WideButton build a single-line caption with a 44-pixel minimum
        // height.
        Button cancel = WideButton(ClientLanguage.Text("Cancel"), "", Stone, Paper, StoneHover);
        cancel.Margin = new Thickness(0, 10, 0, 0);
        cancel.Click += (_, _) => { if (!_busy) Close(); };
        _status = new TextBlock
        {
            Margin = new Thickness(0, 14, 0, 0),
            Foreground = new SolidColorBrush(Mute),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13
        };

        // The order of the Add calls below is the top-to-bottom order on screen.
        StackPanel panel = new() { Margin = new Thickness(36, 28, 36, 28) };
        panel.Children.Add(icon);
        panel.Children.Add(title);
        panel.Children.Add(note);
        panel.Children.Add(keepApps);
        panel.Children.Add(everything);
        panel.Children.Add(cancel);
        panel.Children.Add(_status);
        Content = panel;
        MouseLeftButtonDown += (_, args) =>
        {
            // DragMove only works while the left button is down, so the handler checks the button
            // state first.
            if (args.ButtonState == MouseButtonState.Pressed)
                DragMove();
        };
    }

    private async Task RunAsync(bool removeEverything)
    {
        if (_busy)
            return;
        _busy = true;
        try
        {
            // Stays null for "program only", so UninstallAsync receives null in that path and the
            // app list in the other.
            InstalledReleaseState[]? apps = null;
            if (removeEverything)
            {
                apps = await ClientInstallation.GetAppsForRemovalAsync();
                // Lists at most five folders. Each one is PackageDirectory or, if that is null,
                // DataRoot\apps\AppId; with 8 apps, five paths are shown followed by "…".
                IEnumerable<string> examples = apps.Take(5).Select(app =>
                    app.PackageDirectory ?? Path.Combine(ClientInstallation.DataRoot, "apps", app.AppId));
                // The count is filled in after translation, so the translated template must still
                // contain {0}.
                string detail = string.Format(
                    ClientLanguage.Text("Remove the program, local preferences and caches, and {0} registered apps? This affects apps installed on other drives."),
                    apps.Length)
                    + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, examples);
                if (apps.Length > 5)
                    detail += Environment.NewLine + "…";
                // No is the default button. Any answer other than Yes returns early, and finally
                // still clears _busy, so the buttons work again.
                if (MessageBox.Show(this, detail, Title, MessageBoxButton.YesNo,
                    MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;
            }

            // The status changes only after confirmation, or straight away in the "program only"
            // path.
            _status.Text = ClientLanguage.Text("Uninstalling…");
            await ClientInstallation.UninstallAsync(apps);
            // The window closes only if UninstallAsync completes without throwing.
            Close();
        }
        catch (Exception exception)
        {
            // The exception message goes through the translator as it is; the window stays open so
            // the user can choose again.
            _status.Text = ClientLanguage.Text(exception.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Shows a bold title and an optional smaller note. With a note the minimum height is 64;
    /// without one it is 44.
    /// </summary>
    private static Button WideButton(string title, string note, Color background,
        Color foreground, Color hover)
    {
        StackPanel content = new() { HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = SetupWindowBrush(foreground),
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        if (note.Length > 0)
        {
            content.Children.Add(new TextBlock
            {
                Text = note,
                Foreground = SetupWindowBrush(foreground),
                Opacity = .72,
                FontSize = 12,
                Margin = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            });
        }

        // The button is made with empty text so it keeps the shared colors and hover behavior; its
        // content is then replaced with the caption stack.
        Button button = SetupWindow.MakeButton("", background, foreground, hover);
        button.Content = content;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.MinHeight = note.Length > 0 ? 64 : 44;
        return button;
    }

    private static SolidColorBrush SetupWindowBrush(Color color)
    {
        SolidColorBrush brush = new(color);
        // A frozen brush can no longer change, so WPF does not have to track it for changes.
        brush.Freeze();
        return brush;
    }
}
