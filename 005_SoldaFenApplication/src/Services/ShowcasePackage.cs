/*
 * Turns an uploaded web page into a checked set of files and repacks them as a ZIP. Read accepts
 * either one HTML document, stored as index.html, or a ZIP archive. For an archive it applies
 * ValidatePath, the extension list and the size limits to each entry. It then runs CheckReference
 * on every src, href and url() reference found in the HTML and CSS files. CreateArchive writes the
 * resulting name-to-bytes map back into a new archive, under the same upload limit.
 */
namespace SoldaFen.Application.Services;
using System.IO.Compression;
using System.Security.Cryptography;
using SoldaFen.Application.Common;
using System.Text.RegularExpressions;

public static class ShowcasePackage
{
    public const int MaxUploadBytes = 20971520;
    public const int MaxExpandedBytes = 104857600;
    public const int MaxFileBytes = 10485760;
    public const int MaxFiles = 1000;
    /// <summary>
    /// Extensions are compared ignoring case, so ".PNG" is accepted like ".png".
    /// </summary>
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase) { ".html", ".htm", ".css", ".js", ".mjs", ".json", ".map", ".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg", ".ico", ".avif", ".woff", ".woff2", ".ttf", ".otf", ".eot", ".mp4", ".webm", ".mp3", ".ogg", ".wav", ".txt", ".pdf", ".wasm" };
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Accepts only relative forward-slash paths up to 240 characters with no control or reserved
    /// characters. Every segment must be non-empty, must not be "." or "..", must not end in a dot
    /// or space, and must not be a reserved device name, with or without an extension.
    /// </summary>
    private static void ValidatePath(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 240 || name.StartsWith('/') || name.Contains('\\') || name.Contains(':') || name.Any(char.IsControl) || name.IndexOfAny(['<','>','"','|','?','*','%','#']) >= 0 || name.Split('/').Any(p => p is "" or "." or ".." || p.EndsWith('.') || p.EndsWith(' ') || Regex.IsMatch(p, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\\.|$)", RegexOptions.IgnoreCase, RegexTimeout)))
            throw new ValidationException("Unsafe web page path: " + name);
    }
    /// <summary>
    /// Resolves a reference found in a file against the package and throws if it points at nothing
    /// in it. External references are skipped, namely empty ones, fragments, "//" URLs and anything
    /// with a scheme such as "https:" or "data:".
    /// </summary>
    private static void CheckReference(string file, string reference, IReadOnlyDictionary<string, byte[]> files)
    {
        reference = reference.Trim();
        if (reference.Length == 0 || reference.StartsWith('#') || reference.StartsWith("//") || Regex.IsMatch(reference, "^[a-zA-Z][a-zA-Z0-9+.-]*:", RegexOptions.None, RegexTimeout)) return;
        // The query and fragment are cut off before unescaping, so "img/a%20b.png?v=2" becomes
        // "img/a b.png".
        var value = Uri.UnescapeDataString(reference.Split(['?', '#'])[0]).Replace('\\', '/'); if (value.Length == 0) return;
        // A leading slash resolves from the package root. Otherwise resolution starts from the
        // referring file's folder.
        var parts = value.StartsWith('/') ? [] : file.Split('/').SkipLast(1).ToList();
        // For example, "../img/x.png" from "docs/page.html" starts at [docs], "..", pops it, and
        // resolves to "img/x.png". Going above the root throws instead of being clamped.
        foreach (var part in value.Split('/')) { if (part is "" or ".") continue; if (part == "..") { if (parts.Count == 0) throw new ValidationException("Resource path leaves the web page root: " + reference); parts.RemoveAt(parts.Count - 1); } else parts.Add(part); }
        var target = string.Join('/', parts);
        // A folder reference also resolves to that folder's index.html, for example "/" becomes
        // "index.html" and "sub/" in the root becomes "sub/index.html".
        var index = (target.Length == 0 ? "" : target.TrimEnd('/') + "/") + "index.html";
        if (!files.ContainsKey(target) && !files.ContainsKey(index)) throw new ValidationException("Missing local resource in " + file + ": " + reference);
    }
    /// <summary>
    /// A single HTML upload becomes index.html. A ZIP is read within the size and file limits, with
    /// safe paths and known extensions only; it must hold index.html at its root, and every local
    /// reference in its HTML and CSS files must point at a file in the package.
    /// </summary>
    public static IReadOnlyDictionary<string, byte[]> Read(byte[] package, bool singleHtml = false)
    {
        if (package.Length > MaxUploadBytes) throw new ValidationException("Web page upload exceeds 20 MB.");
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // A single HTML upload skips the path, extension and size-per-file checks, but the upload
        // limit and the reference checks below still apply.
        if (singleHtml) files.Add("index.html", package);
        else
        {
            try
            {
                using var zip = new ZipArchive(new MemoryStream(package, false), ZipArchiveMode.Read);
                if (zip.Entries.Count > MaxFiles) throw new ValidationException("Web page package contains too many files.");
                // Names are checked for duplicates ignoring case, so entries that differ only in
                // case are rejected even though the files map itself is keyed ordinally.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
                // Directory entries, whose names end in "/", are skipped and are not added to the
                // map.
                foreach (var entry in zip.Entries.Where(x => !x.FullName.EndsWith('/')))
                {
                    ValidatePath(entry.FullName);
                    if (!Extensions.Contains(Path.GetExtension(entry.FullName))) throw new ValidationException("Unsupported web page file type: " + entry.FullName);
                    if (!names.Add(entry.FullName)) throw new ValidationException("Duplicate web page path: " + entry.FullName);
                    using var source = entry.Open(); using var buffer = new MemoryStream(); var chunk = new byte[81920]; int read;
                    // The limits count the bytes actually expanded, not the sizes the entry declares.
                    while ((read = source.Read(chunk)) > 0)
                    {
                        total += read;
                        // Both limits are checked before the chunk is written, so neither the
                        // per-file buffer nor the running total can go past its cap.
                        if (buffer.Length + read > MaxFileBytes || total > MaxExpandedBytes) throw new ValidationException("Web page package exceeds its size limits.");
                        buffer.Write(chunk, 0, read);
                    }
                    files.Add(entry.FullName, buffer.ToArray());
                }
            }
            catch (InvalidDataException) { throw new ValidationException("Web page package is not a valid ZIP archive."); }
        }
        // The lookup is ordinal, so "INDEX.HTML" does not count as the root page.
        if (!files.ContainsKey("index.html")) throw new ValidationException("The web page package needs index.html at its root.");
        foreach (var (name, content) in files.Where(x => Path.GetExtension(x.Key).ToLowerInvariant() is ".html" or ".htm" or ".css"))
        {
            var text = System.Text.Encoding.UTF8.GetString(content);
            // Group 1 holds a quoted src or href value, and group 2 holds a url() value with
            // optional quotes. Content is decoded as UTF-8 whatever the file declares.
            foreach (Match match in Regex.Matches(text, "(?:\\b(?:src|href)\\s*=\\s*[\"']([^\"']*)[\"']|url\\(\\s*[\"']?([^\"')]*)[\"']?\\s*\\))", RegexOptions.IgnoreCase, RegexTimeout))
                CheckReference(name, match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value, files);
        }
        return files;
    }
    public static byte[] CreateArchive(IReadOnlyDictionary<string, byte[]> files)
    {
        using var archive = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. The archive must
        // be disposed first so the ZIP is complete before ToArray.
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, true)) foreach (var (name,content) in files) { using var stream = zip.CreateEntry(name, CompressionLevel.Fastest).Open(); stream.Write(content); }
        var result = archive.ToArray();
        // Repacking can produce a larger archive than the upload, so the limit is checked again on
        // the result.
        if (result.Length > MaxUploadBytes) throw new ValidationException("Normalized web page archive exceeds 20 MB.");
        return result;
    }
}
