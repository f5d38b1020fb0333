/*
 * Builds a small modal window in code that shows the default apps folder and three buttons: accept
 * the default, browse for another folder, or cancel. Choosing a folder stores it and sets
 * DialogResult, which closes the window. Choose then returns that folder, or null if the window
 * was closed any other way.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace SoldaFen.Client.Services;

/// <summary>Lets the user confirm the default app folder or choose another one for a fresh install.</summary>
internal sealed class InstallLocationDialog : Window
{
    private string? _selectedFolder;

    public InstallLocationDialog()
    {
        Title = ClientLanguage.Text(
            "Application install location"
        );
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Resource references are used instead of fixed brushes, so the colors follow the active
        // theme resources.
        SetResourceReference(BackgroundProperty, "Brush.Background.Popup");
        SetResourceReference(ForegroundProperty, "Brush.Text.Primary");

        var panel = new StackPanel { Margin = new(24), Width = 420 };
        panel.Children.Add(new TextBlock
        {
            Text = ClientInstallation.DefaultAppsDirectory,
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 0, 0, 20)
        });

        var buttons = new WrapPanel();
        AddButton(buttons, "Use default location", () => Select(ClientInstallation.DefaultAppsDirectory), isDefault: true);
        AddButton(buttons, "Choose folder…", Browse);
        AddButton(buttons, "Cancel", Close, isCancel: true);
        panel.Children.Add(buttons);
        Content = panel;
    }

    public string? Choose() => ShowDialog() == true ? _selectedFolder : null;

    private void Browse()
    {
        // InitialDirectory is set only when the default folder exists. If the user cancels the
        // folder picker, this dialog stays open.
        var dialog = new OpenFolderDialog { Title = Title, Multiselect = false };
        if (Directory.Exists(ClientInstallation.DefaultAppsDirectory))
        {
            dialog.InitialDirectory = ClientInstallation.DefaultAppsDirectory;
        }
        if (dialog.ShowDialog(this) == true)
        {
            Select(dialog.FolderName);
        }
    }

    private void Select(string folder)
    {
        _selectedFolder = folder;
        // Setting DialogResult on a window shown with ShowDialog closes it, so Select ends the
        // dialog.
        DialogResult = true;
    }

    private static void AddButton(Panel buttons, string label, Action action, bool isDefault = false, bool isCancel = false)
    {
        var button = new Button
        {
            Content = ClientLanguage.Text(label),
            MinHeight = 36,
            Margin = new(0, 0, 8, 0),
            Padding = new(12, 4, 12, 4),
            IsDefault = isDefault,
            IsCancel = isCancel
        };
        if (isDefault)
        {
            button.SetResourceReference(StyleProperty, "Myth.PrimaryButton");
        }
        // Each button's click only runs its action. Cancel runs Close, which leaves DialogResult
        // unset, so Choose returns null.
        button.Click += (_, _) => action();
        buttons.Children.Add(button);
    }
}
