/*
 * Describes a stored object by key, byte size and a SHA-256 value held as a string.
 */
namespace SoldaFen.Application.Abstractions;
public sealed record StoredObjectInfo(string ObjectKey, long Size, string Sha256);
