/*
 * Describes one uploaded package version of an application, with its channel, license mode, entry
 * executable, size, SHA-256 and minimum launcher version. A release starts as Draft and can be
 * edited only while Draft; it moves to Published, Disabled or RolledBack through one-step methods
 * that set Status directly.
 */
using SoldaFen.Domain.Enums;

namespace SoldaFen.Domain.Entities;

public sealed class SoftwareRelease : EntityBase
{
    public string Version { get; private set; } = string.Empty;
    public string EntryExecutable { get; private set; } = string.Empty;
    public string PackageObjectKey { get; private set; } = string.Empty;
    public string Sha256 { get; private set; } = string.Empty;
    public string MinLauncherVersion { get; private set; } = string.Empty;
    public string ReleaseNotes { get; private set; } = string.Empty;

    private SoftwareRelease() { }

    public SoftwareRelease(
        Guid applicationId,
        string version,
        ReleaseChannel channel,
        LicenseMode licenseMode,
        string entryExecutable,
        string packageObjectKey,
        long size,
        string sha256,
        string minLauncherVersion,
        string releaseNotes,
        DateTimeOffset now)
    {
        ApplicationId = applicationId;
        Version = version.Trim();
        Channel = channel;
        LicenseMode = licenseMode;
        EntryExecutable = entryExecutable.Trim();
        PackageObjectKey = packageObjectKey.Trim();
        Size = size;
        // The hash is trimmed and lowercased, so hex digests compare the same whatever their case.
        Sha256 = sha256.Trim().ToLowerInvariant();
        MinLauncherVersion = minLauncherVersion.Trim();
        // Release notes are stored untrimmed, unlike the other text fields.
        ReleaseNotes = releaseNotes;
        Status = ReleaseStatus.Draft;
        CreatedAtUtc = now;
    }

    public Guid ApplicationId { get; private set; }
    public ReleaseChannel Channel { get; private set; }
    public LicenseMode LicenseMode { get; private set; }
    public long Size { get; private set; }
    public ReleaseStatus Status { get; private set; }
    public DateTimeOffset? PublishedAtUtc { get; private set; }
    public DateTimeOffset CreatedAtUtc { get; private set; }

    /// <summary>
    /// Sets Published and its time without checking the current status, and leaves the
    /// application's CurrentVersionId to SoftwareApplication.SetCurrentRelease.
    /// </summary>
    public void Publish(DateTimeOffset now)
    {
        Status = ReleaseStatus.Published;
        PublishedAtUtc = now;
    }

    public void UpdateDraft(
        string version,
        ReleaseChannel channel,
        LicenseMode licenseMode,
        string entryExecutable,
        string packageObjectKey,
        long size,
        string sha256,
        string minLauncherVersion,
        string releaseNotes)
    {
        // Any non-Draft status throws before a field changes, so a published package key or hash
        // stays as it was.
        if (Status != ReleaseStatus.Draft) throw new InvalidOperationException("Only draft releases can be edited.");
        Version = version.Trim();
        Channel = channel;
        LicenseMode = licenseMode;
        EntryExecutable = entryExecutable.Trim();
        PackageObjectKey = packageObjectKey.Trim();
        Size = size;
        Sha256 = sha256.Trim().ToLowerInvariant();
        MinLauncherVersion = minLauncherVersion.Trim();
        ReleaseNotes = releaseNotes;
    }

    /// <summary>
    /// Neither method checks the prior status or clears PublishedAtUtc.
    /// </summary>
    public void Disable() => Status = ReleaseStatus.Disabled;
    public void RollBack() => Status = ReleaseStatus.RolledBack;
}
