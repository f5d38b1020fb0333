namespace SoldaFen.Application.Abstractions;
/// <summary>
/// Read side of the release package storage. Keys have the form
/// releases/{AppKey}/{Channel}/{Version}/{sha256}.zip.
/// </summary>
public interface IReleasePackageStore
{
    Task<bool> ExistsAsync(string objectKey, CancellationToken cancellationToken = default);
    Task<Stream> OpenReadAsync(string objectKey, CancellationToken cancellationToken = default);
}
