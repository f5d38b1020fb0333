/*
 * Packs and unpacks a handoff ZIP holding manifest.json plus up to eight PNG/JPEG images, and
 * finds release folders that may carry one. Read loads the whole archive into memory through
 * ReadBounded and checks the manifest with Validate. It then loads each listed image, checks it
 * with ValidateImage and rejects any entry left over. Write runs the same checks through Verify,
 * then builds a temp file that is moved into place. ReadCandidate matches a release.json against
 * its folder and package ZIP and reads an optional sidecar with Read; Scan applies it to every
 * version folder under a root.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using SoldaFen.Contracts;

namespace SoldaFen.Application.Services;

public static class PackageHandoffArchive
{
    public const string SidecarName = "handoff.zip";
    /// <summary>
    /// Limits are 5 MiB per image and 42 MiB for the whole archive, checked both on read and after
    /// writing.
    /// </summary>
    public const int MaxImageBytes = 5 * 1024 * 1024;
    public const int MaxArchiveBytes = 42 * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, the form Sha produces, so an uppercase digest
    /// fails.
    /// </summary>
    private static bool Hash(string? value) => Regex.IsMatch(value ?? "", "^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A key is 1 to 64 lowercase letters, digits and hyphens, and cannot start with a hyphen.
    /// </summary>
    private static bool Key(string? value) => Regex.IsMatch(value ?? "", "^[a-z0-9][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant);
    public static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    /// <summary>
    /// Walks from the full path up to the volume root and rejects any existing file or directory
    /// that is a reparse point; components that do not exist yet, such as a file about to be
    /// written, are skipped.
    /// </summary>
    public static void CheckPath(string path)
    {
        FileSystemInfo? info = new FileInfo(Path.GetFullPath(path));
        while (info is not null)
        {
            if ((File.Exists(info.FullName) || Directory.Exists(info.FullName)) && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("Linked paths are not accepted.");
            info = info is FileInfo f ? f.Directory : ((DirectoryInfo)info).Parent;
        }
    }
    public static byte[] ReadBounded(string path, int limit) { CheckPath(path); using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); return ReadBounded(stream, stream.Length, limit); }
    private static byte[] ReadBounded(Stream stream, long length, int limit)
    {
        // Empty input is rejected as well as oversized input, and the int cast below cannot
        // overflow because limit is an int.
        if (length < 1 || length > limit) throw new InvalidDataException("Exchange resource exceeds its size limit.");
        // ReadExactly throws if the stream ends early; a further readable byte means the content
        // is longer than declared, as with a ZIP entry whose header understates its length.
        var bytes = new byte[(int)length]; stream.ReadExactly(bytes); if (stream.ReadByte() != -1) throw new InvalidDataException("Exchange resource length changed."); return bytes;
    }
    public static void Validate(PackageHandoff m)
    {
        // Common envelope: schema 1, one of two producers, a well-formed AppKey, a non-empty
        // ApplicationId, a known product kind, a revision of 1 to 256 characters, a set export
        // time, and at most 12 texts and 8 images.
        if (m.SchemaVersion != 1 || m.Producer is not ("SoldaFenPackage" or "SoldaFen") || !Key(m.AppKey) || m.ApplicationId == Guid.Empty || m.ProductKind is not ("Software" or "Internal" or "Showcase") || string.IsNullOrWhiteSpace(m.SourceRevision) || m.SourceRevision.Length > 256 || m.ExportedAt == default || m.Texts is null || m.Media is null || m.Texts.Count > 12 || m.Media.Count > 8) throw new InvalidDataException("Unsupported or invalid exchange manifest.");
        // Package-produced manifests describe one release, so they need channel 1 to 4, a version
        // and a package hash, and cannot be Showcase.
        if (m.Producer == "SoldaFenPackage" && (m.ProductKind == "Showcase" || m.Channel is null or < 1 or > 4 || string.IsNullOrWhiteSpace(m.Version) || !Hash(m.PackageSha256))) throw new InvalidDataException("Package exchange requires a software release identity.");
        // Host-produced manifests name a product only, so every release field must be absent.
        if (m.Producer == "SoldaFen" && (m.ApplicationId is null || m.Channel is not null || m.Version is not null || m.PackageSha256 is not null)) throw new InvalidDataException("Host return must identify a product, not a release.");
        // Each language/field pair may appear once; Title allows 256 characters, Summary 2048,
        // Description and ReleaseNotes 65536. The same set later holds role/order keys for images,
        // which cannot collide with these.
        var ids = new HashSet<string>(); foreach (var t in m.Texts) if (t is null || t.Language is not ("zh" or "en" or "ja") || t.Field is not ("Title" or "Summary" or "Description" or "ReleaseNotes") || t.Value is null || t.Value.Contains('\0') || t.Value.Length > (t.Field == "Title" ? 256 : t.Field == "Summary" ? 2048 : 65536) || !ids.Add(t.Language + "/" + t.Field)) throw new InvalidDataException("Invalid or duplicate exchange text.");
        // RelativePath is derived from content, e.g. media/<hash>.png, so entries with identical
        // bytes share one path; Read caches by path and WriteVerified uses Distinct for that
        // reason. Pixels are capped at 20,000,000: 4000×5000 passes, 5000×5000 fails.
        foreach (var x in m.Media) if (x is null || x.Role is not ("Icon" or "Cover" or "Screenshot") || x.Order is < 0 or > 10000 || x.Format is not ("png" or "jpg") || !Hash(x.Sha256) || x.RelativePath != "media/" + x.Sha256 + "." + x.Format || x.Length is < 1 or > MaxImageBytes || x.Width is < 1 or > 8192 || x.Height is < 1 or > 8192 || (long)x.Width * x.Height > 20_000_000 || x.AltText is null || x.AltText.Length > 2048 || !ids.Add(x.Role + "/" + x.Order)) throw new InvalidDataException("Invalid exchange image.");
        // One Icon, one Cover and up to six Screenshots, all within the total of eight.
        if (m.Media.Count(x => x.Role == "Icon") > 1 || m.Media.Count(x => x.Role == "Cover") > 1 || m.Media.Count(x => x.Role == "Screenshot") > 6) throw new InvalidDataException("Image role capacity exceeded.");
        // Serialized with the same options WriteVerified uses, so a written manifest fits the 1
        // MiB limit Read applies.
        if (JsonSerializer.SerializeToUtf8Bytes(m, Json).Length > 1_048_576) throw new InvalidDataException("Manifest exceeds 1 MiB.");
    }
    public static (int Width, int Height, string Format) ImageInfo(byte[] bytes)
    {
        int w = 0, h = 0; string format = "jpg";
        // A PNG starts with an 8-byte signature and the IHDR chunk, whose big-endian width and
        // height sit at offsets 16 and 20; the checked cast throws on values above int.MaxValue.
        if (bytes.Length >= 24 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) && bytes.AsSpan(12, 4).SequenceEqual("IHDR"u8)) { w = checked((int)BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16, 4))); h = checked((int)BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20, 4))); format = "png"; }
        else if (bytes.Length >= 12 && bytes[0] == 0xFF && bytes[1] == 0xD8) { int i = 2; while (i + 4 < bytes.Length) { if (bytes[i++] != 0xFF) break; while (i < bytes.Length && bytes[i] == 0xFF) i++; if (i >= bytes.Length) break; byte marker = bytes[i++]; if (marker is 0xD8 or 0xD9) continue; if (marker == 0xDA || i + 2 > bytes.Length) break; var len = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(i, 2)); if (len < 2 || i + len > bytes.Length) break; if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC) { if (len < 7) break; h = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(i + 3, 2)); w = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(i + 5, 2)); break; } i += len; } }
        if (bytes.Length is < 1 or > MaxImageBytes || w is < 1 or > 8192 || h is < 1 or > 8192 || (long)w * h > 20_000_000) throw new InvalidDataException("Only bounded PNG/JPEG images with valid dimensions are accepted.");
        return (w, h, format);
    }
    private static void ValidateImage(HandoffMedia m, byte[] bytes)
    {
        var actual = ImageInfo(bytes);
        // The bytes must match every declared property: length, SHA-256, parsed dimensions and
        // detected format.
        if (bytes.Length != m.Length || Sha(bytes) != m.Sha256 || actual.Width != m.Width || actual.Height != m.Height || actual.Format != m.Format) throw new InvalidDataException("Exchange image hash, length or dimensions differ.");
    }
    public static HandoffBundle Read(string path)
    {
        // The archive is read into memory once, within 42 MiB, so the ZIP reader never sees the
        // file change underneath it.
        using var ms = new MemoryStream(ReadBounded(path, MaxArchiveBytes), false); using var archive = new ZipArchive(ms, ZipArchiveMode.Read);
        if (archive.Entries.Count is < 1 or > 9) throw new InvalidDataException("Exchange entry count exceeded.");
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        // Keys compare case-insensitively, so names differing only by case count as duplicates.
        // The high 16 bits of the external attributes hold Unix mode bits, where file type 0xA000
        // marks a symbolic link.
        foreach (var entry in archive.Entries) { var external = entry.ExternalAttributes >> 16; if (!ReleasePackagePreflight.IsSafeFilePath(entry.FullName) || (external & 0xF000) == 0xA000 || !entries.TryAdd(entry.FullName, entry)) throw new InvalidDataException("Unsafe or duplicate exchange entry."); }
        if (!entries.Remove("manifest.json", out var manifestEntry)) throw new InvalidDataException("Missing manifest.json.");
        using var mstream = manifestEntry.Open();
        // Bounded by the entry's declared length; ReadBounded also catches content longer than
        // declared.
        var manifest = JsonSerializer.Deserialize<PackageHandoff>(ReadBounded(mstream, manifestEntry.Length, 1_048_576), Json) ?? throw new InvalidDataException("Empty manifest.");
        Validate(manifest);
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var media in manifest.Media)
        {
            // Images sharing a content path are read once, and every manifest entry is still
            // checked against the cached bytes.
            if (!files.TryGetValue(media.RelativePath, out var bytes))
            {
                // The exact-case comparison rejects an entry whose name matched only
                // case-insensitively.
                if (!entries.Remove(media.RelativePath, out var entry) || entry.FullName != media.RelativePath) throw new InvalidDataException("Missing exchange image.");
                using var s = entry.Open(); bytes = ReadBounded(s, entry.Length, MaxImageBytes);
                files.Add(media.RelativePath, bytes);
            }
            ValidateImage(media, bytes);
        }
        // Any entry the manifest does not name makes the archive invalid.
        if (entries.Count != 0) throw new InvalidDataException("Unlisted exchange content.");
        return new HandoffBundle(manifest, files);
    }
    public static void Write(string path, HandoffBundle bundle)
    {
        // All validation finishes before any file is touched, and the target's ancestors are
        // checked for links.
        Verify(bundle); CheckPath(path); WriteVerified(path, bundle);
    }
    public static void Verify(HandoffBundle bundle)
    {
        Validate(bundle.Manifest); foreach (var media in bundle.Manifest.Media) { if (bundle.Files.TryGetValue(media.RelativePath, out var bytes)) ValidateImage(media, bytes); else throw new InvalidDataException("Missing image content."); }
        // Also rejects stored content no manifest image refers to, mirroring the leftover-entry
        // check in Read.
        if (bundle.Files.Keys.Any(path => !bundle.Manifest.Media.Any(x => x.RelativePath == path))) throw new InvalidDataException("Unlisted image content.");
    }
    private static void WriteVerified(string path, HandoffBundle bundle)
    {
        // The temp file sits beside the target with a random suffix, and CreateNew fails rather
        // than overwrite an existing file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                using (var entry = archive.CreateEntry("manifest.json").Open()) entry.Write(JsonSerializer.SerializeToUtf8Bytes(bundle.Manifest, Json));
                // Each shared content path is written once, and images are stored uncompressed.
                foreach (var name in bundle.Manifest.Media.Select(x => x.RelativePath).Distinct()) using (var entry = archive.CreateEntry(name, CompressionLevel.NoCompression).Open()) entry.Write(bundle.Files[name]);
            }
            // Size is measured after the archive is closed so the ZIP central directory is
            // counted; Move fails if the target exists, and the finally clause then removes the
            // temp file.
            if (new FileInfo(temp).Length > MaxArchiveBytes) throw new InvalidDataException("Exchange archive too large."); File.Move(temp, path, false);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Tries the requested language, then zh, en and ja, and returns the first non-blank value; for
    /// "en" the order is en, zh, ja. Returns an empty string when none has text.
    /// </summary>
    public static string Text(PackageHandoff m, string field, string language) => new[] { language, "zh", "en", "ja" }.Distinct().Select(l => m.Texts.FirstOrDefault(x => x.Language == l && x.Field == field)?.Value).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";

    /// <summary>
    /// Expects the layout &lt;AppKey&gt;/&lt;Channel&gt;/&lt;Version&gt;/release.json, with the
    /// package beside it named &lt;Sha256&gt;.zip.
    /// </summary>
    public static AppFolderCandidate ReadCandidate(string descriptorPath, CancellationToken token = default)
    {
        string descriptorFull = Path.GetFullPath(descriptorPath);
        if (Path.GetFileName(descriptorFull) != "release.json") throw new InvalidDataException("Select release.json.");
        var descriptor = JsonSerializer.Deserialize<AppFolderReleaseDescriptor>(ReadBounded(descriptorFull, 1_048_576), Json) ?? throw new InvalidDataException("Empty descriptor.");
        var directory = new DirectoryInfo(Path.GetDirectoryName(descriptorFull)!);
        // Identity must agree in descriptor fields, folder names and object key: for AppKey demo,
        // channel 2 and version 1.0, the key is releases/demo/2/1.0/<hash>.zip and the folder is
        // demo/2/1.0. Channel 1 and license mode 1 must occur together.
        if (!Key(descriptor.AppKey) || !ReleasePackagePreflight.IsSafeFilePath(descriptor.Version) || descriptor.Version.Contains('/') || !Hash(descriptor.Sha256) || descriptor.Size is < 1 or > CatalogService.MaxPackageSize || descriptor.Channel is < 1 or > 4 || descriptor.LicenseMode is < 1 or > 5 || (descriptor.Channel == 1) != (descriptor.LicenseMode == 1) || !Version.TryParse(descriptor.MinLauncherVersion, out _) || descriptor.ReleaseNotes is null || descriptor.PackageObjectKey != $"releases/{descriptor.AppKey}/{descriptor.Channel}/{descriptor.Version}/{descriptor.Sha256}.zip" || directory.Name != descriptor.Version || directory.Parent?.Name != descriptor.Channel.ToString(System.Globalization.CultureInfo.InvariantCulture) || directory.Parent?.Parent?.Name != descriptor.AppKey) throw new InvalidDataException("Descriptor identity, directory, license or object key differs.");
        string packagePath = Path.Combine(directory.FullName, descriptor.Sha256 + ".zip"); CheckPath(packagePath);
        using var package = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (package.Length != descriptor.Size) throw new InvalidDataException("Software ZIP length differs.");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); var buffer = new byte[131072]; int count;
        // Hashes in 128 KiB chunks and checks for cancellation after each read.
        while ((count = package.Read(buffer)) > 0) { token.ThrowIfCancellationRequested(); hash.AppendData(buffer, 0, count); }
        if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != descriptor.Sha256) throw new InvalidDataException("Software ZIP hash differs.");
        // Package contents are checked only after length and hash match the descriptor.
        ReleasePackagePreflight.Validate(packagePath, descriptor.EntryExecutable, token);
        string sidecarPath = Path.Combine(directory.FullName, SidecarName);
        var sidecar = File.Exists(sidecarPath) ? Read(sidecarPath) : null;
        // An existing sidecar must be package-produced and name exactly this app, channel, version
        // and package hash.
        if (sidecar is not null && (sidecar.Manifest.Producer != "SoldaFenPackage" || sidecar.Manifest.AppKey != descriptor.AppKey || sidecar.Manifest.Channel != descriptor.Channel || sidecar.Manifest.Version != descriptor.Version || sidecar.Manifest.PackageSha256 != descriptor.Sha256)) throw new InvalidDataException("Sidecar belongs to a different release.");
        return new AppFolderCandidate(descriptorFull, descriptor, sidecar);
    }

    public static CandidateScan Scan(string root, CancellationToken token = default)
    {
        CheckPath(root);
        // Hidden dot-folders and reparse points are skipped at every level.
        IEnumerable<string> Children(string parent) => Directory.EnumerateDirectories(parent).Where(d=>!Path.GetFileName(d).StartsWith('.') && !File.GetAttributes(d).HasFlag(FileAttributes.ReparsePoint));
        var items = new List<AppFolderCandidate>(); var errors = new List<string>(); int scanned = 0;
        // Only directories exactly three levels below the root are treated as version folders.
        foreach (var app in Children(root)) foreach (var channel in Children(app)) foreach (var version in Children(channel))
        {
            token.ThrowIfCancellationRequested(); if (++scanned > 10_000) throw new InvalidDataException("Candidate directory limit exceeded.");
            try { items.Add(ReadCandidate(Path.Combine(version, "release.json"), token)); }
            catch (Exception ex) when (ex is not OperationCanceledException) { errors.Add(Path.GetRelativePath(root, version) + ": " + ex.Message); }
        }
        return new CandidateScan(items, errors);
    }
}
