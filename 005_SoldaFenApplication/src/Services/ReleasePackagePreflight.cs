namespace SoldaFen.Application.Services;
using System.IO.Compression;
using SoldaFen.Application.Common;

/// <summary>
/// Checks a release ZIP before it is published or installed: every entry has a safe relative path,
/// no two entries share a name, and the entry executable is present.
/// </summary>
public static class ReleasePackagePreflight
{
    /// <summary>
    /// A safe path is relative and '/'-separated, with no empty, "." or ".." segment, no root,
    /// backslash, colon or control character.
    /// </summary>
    public static bool IsSafeFilePath(string path) =>
        !string.IsNullOrWhiteSpace(path) && !path.StartsWith('/') && !path.Contains('\\') && !path.Contains(':') &&
        !path.Any(char.IsControl) && path.Split('/').All(part => part is not ("" or "." or ".."));

    public static void Validate(string zipPath, string entryExecutable, CancellationToken ct = default)
    {
        if (!IsSafeFilePath(entryExecutable)) throw new ValidationException("Release entry executable path is unsafe.");
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in archive.Entries)
            {
                ct.ThrowIfCancellationRequested();
                // Folder entries end with '/' and are checked without it.
                var name = entry.FullName.EndsWith('/') ? entry.FullName[..^1] : entry.FullName;
                if (!IsSafeFilePath(name) || !names.Add(name)) throw new ValidationException("Release package contains an unsafe or duplicate entry: " + entry.FullName);
            }
            if (!archive.Entries.Any(x => string.Equals(x.FullName, entryExecutable, StringComparison.OrdinalIgnoreCase)))
                throw new ValidationException("Release entry executable is missing from the package.");
        }
        catch (InvalidDataException)
        {
            throw new ValidationException("Release package is not a valid ZIP archive.");
        }
    }
}
