/*
 * Hosts a StarlightMark inside the login panel and re-themes the halo and the mark on every
 * ThemeSelection change, and once on Loaded. Clicking open raises OpenRequested, and Dispose
 * unsubscribes from the theme event and disposes the mark.
 */
using SoldaFen.Client.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SoldaFen.Client.Views;

public partial class StarlightLoginPanel : UserControl, IDisposable
{
    private readonly StarlightMark _mark;

    public event EventHandler? OpenRequested;

    public StarlightLoginPanel()
    {
        InitializeComponent();
        _mark = new StarlightMark();
        MarkSlot.Children.Add(_mark);
        ThemeSelection.Changed += OnThemeChanged;
        // Applying the theme on Loaded covers the first display, before any theme change has
        // fired.
        Loaded += (_, _) => OnThemeChanged(null, EventArgs.Empty);
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // If the gold resource is missing or is not a Color, the halo keeps its current color.
        if (TryFindResource("Color.Starlight.Gold") is Color gold) Halo.Color = gold;
        _mark.UpdateTheme();
    }

    private void OnOpen(object sender, RoutedEventArgs e) => OpenRequested?.Invoke(this, EventArgs.Empty);

    public Task SetRenderingAsync(bool active) => _mark.SetActiveAsync(active);

    public void Dispose()
    {
        ThemeSelection.Changed -= OnThemeChanged;
        _mark.Dispose();
    }
}
