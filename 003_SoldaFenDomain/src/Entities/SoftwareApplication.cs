/*
 * Models a catalog entry for software or a showcase project: its key, texts, category, status,
 * visibility, images and current release. Screenshots live in one JSON string column, read by
 * deserializing it and written by re-serializing the whole list. SetImage and RemoveScreenshot
 * return object keys the entity no longer references, and each change that succeeds stamps
 * UpdatedAtUtc with the time passed in.
 */
using System.Text.Json;
using SoldaFen.Domain.Enums;

namespace SoldaFen.Domain.Entities;

public sealed class SoftwareApplication : EntityBase
{
    public const int MaxScreenshots = 10;

    public string AppKey { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public string ShortDescription { get; private set; } = string.Empty;
    public string Description { get; private set; } = string.Empty;

    public ContentType ContentType { get; private set; }
    public string? ShowcasePackageObjectKey { get; private set; }

    public void SetShowcasePackage(string objectKey, DateTimeOffset now)
    {
        // Only Showcase content takes a web package; other content types throw before anything
        // changes.
        if (ContentType != ContentType.Showcase)
        {
            throw new InvalidOperationException("Only showcase projects accept web pages.");
        }
        ShowcasePackageObjectKey = objectKey;
        UpdatedAtUtc = now;
    }
    public Guid CategoryId { get; private set; }
    public SoftwareStatus Status { get; private set; }
    public bool IsVisible { get; private set; }
    public string? IconObjectKey { get; private set; }
    public string? CoverImageObjectKey { get; private set; }

    public string ScreenshotObjectKeysJson { get; private set; } = "[]";

    /// <summary>
    /// Deserializes the JSON on every read, so each access builds a new array, and a JSON null
    /// yields an empty list.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public IReadOnlyList<string> ScreenshotObjectKeys => JsonSerializer.Deserialize<string[]>(
        ScreenshotObjectKeysJson) ?? [];
    public Guid? CurrentVersionId { get; private set; }
    public DateTimeOffset CreatedAtUtc { get; private set; }
    public DateTimeOffset UpdatedAtUtc { get; private set; }

    private SoftwareApplication() { }

    public SoftwareApplication(
        string appKey,
        string name,
        Guid categoryId,
        DateTimeOffset now,
        ContentType contentType = ContentType.Software)
    {
        // AppKey is trimmed and lowercased, so " MyApp " is stored as "myapp"; new applications
        // start as Draft and, with IsVisible left at its default, hidden.
        AppKey = appKey.Trim().ToLowerInvariant();
        Name = name.Trim();
        CategoryId = categoryId;
        ContentType = contentType;
        Status = SoftwareStatus.Draft;
        CreatedAtUtc = now;
        UpdatedAtUtc = now;
    }

    public void Update(
        string name,
        string shortDescription,
        string description,
        Guid categoryId,
        bool isVisible,
        SoftwareStatus status,
        DateTimeOffset now)
    {
        Name = name.Trim();
        ShortDescription = shortDescription.Trim();
        Description = description.Trim();
        CategoryId = categoryId;
        IsVisible = isVisible;
        Status = status;
        UpdatedAtUtc = now;
    }

    /// <summary>
    /// Returns the replaced key for icon or cover, or null when none was set; screenshots are
    /// appended and return null, and an unknown kind throws without touching UpdatedAtUtc.
    /// </summary>
    public string? SetImage(string kind, string objectKey, DateTimeOffset now)
    {
        string? replaced;
        switch (kind)
        {
            case "icon":
                replaced = IconObjectKey;
                IconObjectKey = objectKey;
                break;
            case "cover":
                replaced = CoverImageObjectKey;
                CoverImageObjectKey = objectKey;
                break;
            case "screenshot":
                {
                    var screenshots = ScreenshotObjectKeys.ToList();
                    // With 10 keys already stored, an 11th throws and the list is left unchanged.
                    if (screenshots.Count >= MaxScreenshots)
                    {
                        throw new InvalidOperationException(
                            $"At most {MaxScreenshots} screenshots are allowed.");
                    }

                    screenshots.Add(objectKey);
                    ScreenshotObjectKeysJson = JsonSerializer.Serialize(screenshots);
                    replaced = null;
                    break;
                }
            default:
                throw new ArgumentOutOfRangeException(nameof(kind));
        }

        UpdatedAtUtc = now;
        return replaced;
    }

    /// <summary>
    /// Removes by zero-based position and returns the removed key; with 3 screenshots, an index of
    /// 3 or -1 throws.
    /// </summary>
    public string RemoveScreenshot(int index, DateTimeOffset now)
    {
        var screenshots = ScreenshotObjectKeys.ToList();
        if (index < 0 || index >= screenshots.Count) throw new ArgumentOutOfRangeException(nameof(index));
        var objectKey = screenshots[index];
        screenshots.RemoveAt(index);
        ScreenshotObjectKeysJson = JsonSerializer.Serialize(screenshots);
        UpdatedAtUtc = now;
        return objectKey;
    }

    /// <summary>
    /// Internal, so only domain code sets the current release; passing null clears it.
    /// </summary>
    internal void SetCurrentRelease(Guid? releaseId, DateTimeOffset now)
    {
        CurrentVersionId = releaseId;
        UpdatedAtUtc = now;
    }
}
