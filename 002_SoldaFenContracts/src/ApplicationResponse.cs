/*
 * Declares immutable record types with no behavior, carrying application details, a showcase
 * visibility toggle and release metadata.
 */
using System;
using System.Collections.Generic;

namespace SoldaFen.Contracts;

public sealed record ApplicationResponse(
    Guid Id,
    string AppKey,
    string Name,
    string ShortDescription,
    string Description,
    Guid CategoryId,
    int Status,
    bool IsVisible,
    Guid? CurrentVersionId)
{
    /// <summary>
    /// These init-only members sit outside the positional constructor, so callers set them with
    /// object initializers and they keep default values when omitted.
    /// </summary>
    public int ContentType { get; init; }
    public bool HasShowcasePage { get; init; }
    public string? ShowcaseRevision { get; init; }

    public string? IconUrl { get; init; }
    public string? CoverUrl { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an instance built without screenshots holds an empty list
    /// instead of null.
    /// </summary>
    public IReadOnlyList<string> ScreenshotUrls { get; init; } = Array.Empty<string>();
    public long MediaVersion { get; init; }
    public bool IsDownloadAvailable { get; init; }
}

public sealed record ShowcaseVisibilityRequest(bool ShowShowcaseItems);

public sealed record ReleaseRequest(
    string Version,
    int Channel,
    int LicenseMode,
    string EntryExecutable,
    string PackageObjectKey,
    long Size,
    string Sha256,
    string? MinLauncherVersion,
    string? ReleaseNotes);
