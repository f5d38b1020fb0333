namespace SoldaFen.Client.ViewModels;

/// <summary>Represents one card in the overview Software Wall.</summary>
/// <param name="Application">The catalog document rendered as the card.</param>
public sealed record OverviewSoftwareCard(SoldaFen.Contracts.ApplicationResponse Application)
{
    /// <summary>
    /// Display name; a Showcase entry carries a localized "· Showcase" suffix.
    /// </summary>
    public string Name => Application.ContentType == (int)SoldaFen.Domain.Enums.ContentType.Showcase
        ? $"{Application.Name} · {Services.ClientLanguage.Text("Showcase")}"
        : Application.Name;

    /// <summary>One-sentence description rendered under the name.</summary>
    public string ShortDescription => Application.ShortDescription;

    /// <summary>Thumbnail URL (cover preferred over icon); may be null while the asset is pending.</summary>
    public string? ThumbnailUrl => Application.CoverUrl ?? Application.IconUrl;
}
