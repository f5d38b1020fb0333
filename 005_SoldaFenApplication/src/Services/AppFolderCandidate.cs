/*
 * Records pair a release descriptor's path and contents with an optional handoff bundle, and
 * collect scanned candidates with issue messages.
 */
using SoldaFen.Contracts;

namespace SoldaFen.Application.Services;

public sealed record CandidateScan(
    IReadOnlyList<AppFolderCandidate> Candidates,
    IReadOnlyList<string> Issues);

public sealed record AppFolderCandidate(
    string DescriptorPath,
    AppFolderReleaseDescriptor Release,
    HandoffBundle? Handoff)
{
    /// <summary>
    /// A null Handoff makes the label end in "legacy"; any bundle gives "handoff v1".
    /// </summary>
    public string Label => $"{Release.AppKey} / {Release.Channel} / {Release.Version} / {(Handoff is null ? "legacy" : "handoff v1")}";
}
