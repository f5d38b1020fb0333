namespace SoldaFen.Client.ViewModels;

/// <summary>One "content wall" slot; Url null renders the branded placeholder tile.</summary>
/// <param name="Url">Thumbnail URL, or null for the placeholder tile.</param>
public sealed record GallerySlot(string? Url);
