/*
 * Shows modal confirm and error dialogs owned by the application's main window. Their button
 * labels come from ClientLanguage, so they follow the current UI language.
 */
using System.Windows;
using SoldaFen.DesignSystem.Dialogs;

namespace SoldaFen.Client.Services;

/// <summary>Shows desktop-owned modal dialogs for workflow-owning views.</summary>
public sealed class DialogService : IDialogService
{
    public bool Confirm(string message)
    {
        var dialog = new MythConfirmDialog
        {
            Title = "SoldaFen",
            Message = message,
            AcceptLabel = ClientLanguage.Text("Confirm"),
            CancelLabel = ClientLanguage.Text("Cancel"),
            Owner = System.Windows.Application.Current.MainWindow
        };
        // ShowDialog returns a nullable bool, so only an explicit true counts as confirmation;
        // closing the dialog any other way yields false.
        return dialog.ShowDialog() == true;
    }

    public void Error(string message)
    {
        var dialog = new MythErrorDialog
        {
            Title = "SoldaFen",
            Message = ClientLanguage.Text(
                message
            ),
            AcceptLabel = ClientLanguage.Text("OK"),
            Owner = System.Windows.Application.Current.MainWindow
        };
        dialog.ShowDialog();
    }
}
