/*
 * Stores objects under a key with size and SHA-256 checks, and opens, tests and deletes them by
 * key.
 */
namespace SoldaFen.Application.Abstractions;
public interface IStorageProvider
{
    /// <summary>
    /// The caller supplies the expected byte count and SHA-256 text for the source stream.
    /// </summary>
    Task<StoredObjectInfo> StoreVerifiedAsync(string objectKey, Stream source, long expectedSize, string expectedSha256, CancellationToken cancellationToken = default);
    Task<Stream> OpenReadAsync(string objectKey, CancellationToken cancellationToken = default);
    Task<bool> ExistsAsync(string objectKey, CancellationToken cancellationToken = default);
    Task DeleteAsync(string objectKey, CancellationToken cancellationToken = default);
}
