/*
 * Builds WPF elements for the Starlight views whose text, font size, foreground, background and
 * corner radius come from resource keys made from fixed prefixes. Because these are resource
 * references, the values update when the resources change. It also checks and decodes QR image
 * bytes into a frozen bitmap.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
namespace SoldaFen.Client.Views;

internal static class StarlightUi
{
	/// <summary>
	/// For example, Text("Title", "Large", "Accent") references UiText.Starlight.Title,
	/// Typography.Large and Brush.Accent. A null size or brush leaves that property at its default.
	/// </summary>
	public static TextBlock Text(string key, string? size = null, string? brush = null)
	{
        var block = new TextBlock { TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(TextBlock.TextProperty, "UiText.Starlight." + key);
        if (size is not null) block.SetResourceReference(TextBlock.FontSizeProperty, "Typography." + size);
        if (brush is not null) block.SetResourceReference(TextBlock.ForegroundProperty, "Brush." + brush);
        return block;
	}

	public static Button Button(string key, RoutedEventHandler click)
	{
        var button = new Button();
        button.SetResourceReference(ContentControl.ContentProperty, "UiText.Starlight." + key);
        button.Click += click;
        return button;
	}

	public static Border Card(UIElement content, double padding = 18)
	{
        var border = new Border { Child = content, Padding = new(padding) };
        border.SetResourceReference(Border.BackgroundProperty, "Brush.Background.Card");
        border.SetResourceReference(Border.CornerRadiusProperty, "Radius.Large");
        return border;
	}

	/// <summary>
	/// Invalid input is reported as InvalidDataException.
	/// </summary>
	public static BitmapSource DecodeQr(byte[] bytes)
	{
        using var stream = new MemoryStream(bytes, false);
        // OnLoad caching reads the pixels before the using block disposes the stream.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count != 1) throw new InvalidDataException("QR images must have one frame.");
        var frame = decoder.Frames[0];
        // Each side must be between 128 and 4096 pixels, so a 100×200 image is rejected on its
        // width.
        if (frame.PixelWidth is < 128 or > 4096 || frame.PixelHeight is < 128 or > 4096) throw new InvalidDataException("Unsupported QR image dimensions.");
        // Freezing makes the frame read-only and usable from other threads.
        frame.Freeze(); return frame;
	}
}
