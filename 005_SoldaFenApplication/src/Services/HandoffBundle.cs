using SoldaFen.Contracts;
using SoldaFen.Domain.Entities;

namespace SoldaFen.Application.Services;

/// <summary>
/// A package handoff manifest together with its file contents keyed by file name.
/// </summary>
public sealed record HandoffBundle(PackageHandoff Manifest, IReadOnlyDictionary<string, byte[]> Files);
