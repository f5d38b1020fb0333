/*
 * Opens the detail of an application when its software card is clicked, passing the card's
 * application to the shell view model.
 */
using System.Windows;
using System.Windows.Controls;
using SoldaFen.Client.ViewModels;
using SoldaFen.Contracts;

namespace SoldaFen.Client.Views;

public partial class OverviewView : UserControl
{
    public OverviewView()
    {
        InitializeComponent();
    }

    private async void OnSoftwareCardClick(object sender, RoutedEventArgs e)
    {
        // Acts only when the clicked button carries an ApplicationResponse in its Tag and the
        // view's DataContext is a ShellViewModel; otherwise the click is ignored.
        if (sender is Button { Tag: ApplicationResponse application } && DataContext is ShellViewModel shell)
            await shell.SelectAsync(new(application.Name, application));
    }
}
