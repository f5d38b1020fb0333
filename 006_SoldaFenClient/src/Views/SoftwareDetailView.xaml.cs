/*
 * Handles user actions in the software detail view: rating buttons set the shell's ReviewRating
 * from their Tag, and screenshot buttons open an enlarged copy in a modal window on a left
 * double-click or Enter/Space. FilledReviewStarConverter decides whether a rating star is drawn
 * filled.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using SoldaFen.Client.Services;
using SoldaFen.Client.ViewModels;

namespace SoldaFen.Client.Views;

public partial class SoftwareDetailView : UserControl
{
    public SoftwareDetailView()
    {
        InitializeComponent();
    }

    private void OnSelectRating(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the star value it stands for; other tags are ignored.
        if (sender is Button { Tag: int rating } && DataContext is ShellViewModel shell)
            shell.ReviewRating = rating;
    }

    private void OnPreviewDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
            return;

        // Marked handled so the gesture is not processed further.
        e.Handled = true;
        OpenPreview(sender);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Space))
            return;

        e.Handled = true;
        OpenPreview(sender);
    }

    private void OpenPreview(object sender)
    {
        // Needs a button whose content is an Image with a non-null source, and a hosting window to
        // own the dialog.
        if (sender is not Button { Content: Image { Source: { } source } } || Window.GetWindow(this) is not { } owner)
            return;

        // IsCancel lets Escape close the dialog.
        Button close = new()
        {
            Content = ClientLanguage.Text("Close"),
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new(0, 0, 0, 12)
        };
        DockPanel content = new() { Margin = new(16) };
        DockPanel.SetDock(close, Dock.Top);
        content.Children.Add(close);
        Image image = new() { Source = source, Stretch = System.Windows.Media.Stretch.Uniform };
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(image, System.Windows.Media.BitmapScalingMode.HighQuality);
        content.Children.Add(image);

        // The dialog takes 90% of the owner's current size, e.g. an owner of 1200×800 gives
        // 1080×720.
        Window dialog = new()
        {
            Owner = owner,
            Title = ClientLanguage.Text("Enlarge screenshot"),
            Content = content,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            Width = owner.ActualWidth * 0.9,
            Height = owner.ActualHeight * 0.9,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        dialog.SetResourceReference(BackgroundProperty, "Brush.Background.Root");
        // Focusing Close puts keyboard focus inside the dialog at once.
        dialog.Loaded += (_, _) => close.Focus();
        dialog.ShowDialog();
    }
}

public sealed class FilledReviewStarConverter : IMultiValueConverter
{
    /// <summary>
    /// values[0] is the star's value and values[1] the current rating; a rating of 3 fills star 3
    /// but not star 4, and non-integer inputs give false.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values[0] is int star && values[1] is int rating && star <= rating;

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
