using System.Windows;
using System.Windows.Controls;
using SoldaFen.Client.Services;

namespace SoldaFen.Client;

/// <summary>The small progress window shown while a packaged launch deploys the client into the profile.</summary>
internal sealed class PackageHandoffWindow : Window
{
    public PackageHandoffWindow()
    {
        Title = "SoldaFen"; Width = 380; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen; ResizeMode = ResizeMode.NoResize;
        SetResourceReference(BackgroundProperty, "Brush.Background.Root");
        SetResourceReference(ForegroundProperty, "Brush.Text.Primary");
        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Children =
            {
                new TextBlock { Text = ClientLanguage.Text("Preparing SoldaFen…"), Margin = new Thickness(0, 0, 0, 12) },
                new ProgressBar { Height = 6, IsIndeterminate = true }
            }
        };
    }
}
