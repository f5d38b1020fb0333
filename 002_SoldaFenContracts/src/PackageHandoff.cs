/*
 * Positional record holding a package export's identity, source revision, export time, and its
 * text and media lists.
 */
namespace SoldaFen.Contracts;

public sealed record PackageHandoff(
    int SchemaVersion,
    string Producer,
    string AppKey,
    Guid? ApplicationId,
    string ProductKind,
    string SourceRevision,
    DateTimeOffset ExportedAt,
    List<HandoffText> Texts,
    List<HandoffMedia> Media)
{
    /// <summary>
    /// Optional init-only values, set through object initializers; they stay null when omitted.
    /// </summary>
    public int? Channel { get; init; }
    public string? Version { get; init; }
    public string? PackageSha256 { get; init; }
}
