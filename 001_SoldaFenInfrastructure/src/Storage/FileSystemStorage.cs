using System.Security.Cryptography;
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Application.Services;

namespace SoldaFen.Infrastructure.Storage;

/// <summary>
/// Keeps stored objects as files under one folder, the object key being the relative path. An
/// object is written to a temporary file first and moved into place only when its size and SHA-256
/// match, so a mismatch leaves nothing behind.
/// </summary>
public sealed class FileSystemStorage(string root) : IStorageProvider, IReleasePackageStore
{
    private readonly string root = Path.GetFullPath(root);

    public async Task<StoredObjectInfo> StoreVerifiedAsync(string objectKey, Stream source, long expectedSize, string expectedSha256, CancellationToken cancellationToken = default)
    {
        var path = PathOf(objectKey);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long size = 0;
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920]; int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    size += read;
                    if (size > expectedSize) break;
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
            }
            var sha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            if (size != expectedSize || !string.Equals(sha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
                throw new ValidationException("The stored object does not match its expected size or SHA-256.");
            File.Move(temporary, path, true);
            return new StoredObjectInfo(objectKey, size, sha256);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public Task<Stream> OpenReadAsync(string objectKey, CancellationToken cancellationToken = default)
    {
        var path = PathOf(objectKey);
        if (!File.Exists(path)) throw new NotFoundException("Stored object not found.");
        return Task.FromResult<Stream>(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 81920, true));
    }

    public Task<bool> ExistsAsync(string objectKey, CancellationToken cancellationToken = default) => Task.FromResult(File.Exists(PathOf(objectKey)));

    public Task DeleteAsync(string objectKey, CancellationToken cancellationToken = default)
    {
        var path = PathOf(objectKey);
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    private string PathOf(string objectKey) => ReleasePackagePreflight.IsSafeFilePath(objectKey)
        ? Path.Combine(root, objectKey)
        : throw new ValidationException("Unsafe storage key.");
}
