/*
 * Stores, replaces, removes and serves catalog images for applications. Uploads require an active
 * Admin or SuperAdmin and accept only PNG or JPEG. The stream is buffered while the size cap is
 * enforced, and the byte count must match the declared size and pass a header dimension check. The
 * object is written under a fresh key with its SHA-256 before the database change. If saving that
 * change fails, the new object is deleted; once it commits, any replaced object is removed on a
 * best-effort basis. Reads call CatalogService first, so whatever it throws for the application
 * stops the image from being served.
 */
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Contracts;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;
using System.Security.Cryptography;
using System.Buffers.Binary;

namespace SoldaFen.Application.Services;

public sealed class CatalogMediaService(ISoldaFenDataSession data,
    IStorageProvider storage, IClock clock, CatalogService catalog)
{
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes; the same cap bounds both the declared size and the bytes
    /// actually read.
    /// </summary>
    const long MaxImageBytes = 5L * 1024 * 1024;
    const int MaxCatalogScreenshotCount = 10;
    public async Task<ApplicationResponse> UploadAsync(Guid operatorId, Guid applicationId,
        string kind, Stream source, string mimeType, long declaredSize,
        CancellationToken ct = default)
    {
        var actor = data.Users.SingleOrDefault(x => x.Id == operatorId);
        if (actor is not { Status: UserStatus.Active } ||
            actor.PermissionLevel is not (PermissionLevel.Admin or PermissionLevel.SuperAdmin))
        {
            throw new ForbiddenException("Active Admin permission required.");
        }
        var app = data.Applications.SingleOrDefault(x => x.Id == applicationId)
            ?? throw new NotFoundException("Application not found.");
        if (kind is not ("icon" or "cover" or "screenshot"))
        {
            throw new ValidationException("Unsupported catalog image kind.");
        }
        if (declaredSize is < 1 or > MaxImageBytes ||
            mimeType is not ("image/png" or "image/jpeg"))
        {
            throw new ValidationException("Only PNG or JPEG images up to 5 MB are accepted.");
        }
        // The screenshot cap is checked before reading, so a full list is rejected without
        // consuming the stream.
        if (kind == "screenshot" && app.ScreenshotObjectKeys.Count >= MaxCatalogScreenshotCount)
        {
            throw new ConflictException(
                $"At most {MaxCatalogScreenshotCount} screenshots are allowed.");
        }
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        // The running total is checked before each write, so the buffer never exceeds the cap:
        // with 5,200,000 bytes buffered, an 81,920-byte chunk makes 5,281,920 and is rejected.
        while ((read = await source.ReadAsync(chunk, ct)) > 0)
        {
            if (buffer.Length + read > MaxImageBytes)
            {
                throw new ValidationException("Catalog image is too large.");
            }
            await buffer.WriteAsync(chunk.AsMemory(0, read), ct);
        }
        // GetBuffer returns the backing array, which can be longer than the data, so it is sliced
        // to Length; a stream shorter or longer than the declared size fails here.
        if (buffer.Length != declaredSize || !HasValidDimensions(
            buffer.GetBuffer().AsSpan(0, (int)buffer.Length), mimeType))
        {
            throw new ValidationException("Catalog image size, signature or dimensions are invalid.");
        }
        // The hash is lowercase hex and is handed to storage with the declared size for its
        // verified write.
        var hash = Convert.ToHexString(SHA256.HashData(
            buffer.GetBuffer().AsSpan(0, (int)buffer.Length))).ToLowerInvariant();
        // A new Guid per upload means a replacement never overwrites the previous object; the
        // extension later decides the served media type.
        var objectKey = $"catalog/{applicationId:N}/{kind}/{Guid.NewGuid():N}"
            + (mimeType == "image/png" ? ".png" : ".jpg");
        // Writing left the position at the end, so it is rewound before the stored copy is read.
        buffer.Position = 0;
        await storage.StoreVerifiedAsync(objectKey, buffer, declaredSize, hash, ct);
        string? previous;
        try
        {
            // previous holds the key this upload replaced, or null when nothing was replaced.
            previous = app.SetImage(kind, objectKey, clock.UtcNow);
            data.Add(new AdminAuditLog(operatorId, "CatalogImageUploaded",
                nameof(SoftwareApplication), applicationId.ToString(),
                previous, objectKey, kind, clock.UtcNow));
            await data.SaveChangesAsync(ct);
        }
        catch
        {
            // CancellationToken.None lets the cleanup run even when ct is the reason for the
            // failure; the original exception is then rethrown.
            await storage.DeleteAsync(objectKey, CancellationToken.None);
            throw;
        }
        // The old object is deleted only after the commit, so a failed deletion leaves an orphan
        // object rather than a row pointing at a missing image.
        if (previous is not null) await DeleteSupersededObjectBestEffortAsync(previous);
        return await catalog.GetApplicationAsync(applicationId, publicOnly: false,
            cancellationToken: ct, client: false);
    }

    public async Task<ApplicationResponse> DeleteScreenshotAsync(Guid operatorId,
        Guid applicationId, int index, CancellationToken ct = default)
    {
        var actor = data.Users.SingleOrDefault(x => x.Id == operatorId);
        if (actor is not { Status: UserStatus.Active } ||
            actor.PermissionLevel is not (PermissionLevel.Admin or PermissionLevel.SuperAdmin))
            throw new ForbiddenException("Active Admin permission required.");
        var app = data.Applications.SingleOrDefault(x => x.Id == applicationId)
            ?? throw new NotFoundException("Application not found.");
        // A negative index or one past the end is reported as not found before anything changes.
        if (index < 0 || index >= app.ScreenshotObjectKeys.Count)
            throw new NotFoundException("Screenshot not found.");
        var old = app.RemoveScreenshot(index, clock.UtcNow);
        data.Add(new AdminAuditLog(operatorId, "CatalogScreenshotDeleted",
            nameof(SoftwareApplication), applicationId.ToString(), old, null, null, clock.UtcNow));
        await data.SaveChangesAsync(ct);
        // The database change is saved first, and the object is then removed best effort.
        await DeleteSupersededObjectBestEffortAsync(old);
        return await catalog.GetApplicationAsync(applicationId, publicOnly: false,
            cancellationToken: ct, client: false);
    }

    private async Task DeleteSupersededObjectBestEffortAsync(string objectKey)
    {
        // The database transaction, not this cleanup round-trip, is the image's
        // source of truth. A failed cleanup must not turn a committed catalog
        // edit into a client-visible error.
        try { await storage.DeleteAsync(objectKey, CancellationToken.None); }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning(
                "Catalog media orphan cleanup failed for {0}: {1}",
                objectKey, ex.Message);
        }
    }

    /// <summary>
    /// Passes publicOnly: true so that catalog visibility rules apply to anonymous reads.
    /// </summary>
    public Task<(Stream Stream, string MediaType)> OpenAsync(Guid applicationId,
        string kind, int? screenshotIndex = null, CancellationToken ct = default)
        => OpenCoreAsync(applicationId, kind, screenshotIndex, publicOnly: true, ct);

    public Task<(Stream Stream, string MediaType)> OpenForAdminAsync(Guid applicationId,
        string kind, int? screenshotIndex = null, CancellationToken ct = default)
        => OpenCoreAsync(applicationId, kind, screenshotIndex, publicOnly: false, ct);

    private async Task<(Stream Stream, string MediaType)> OpenCoreAsync(Guid applicationId,
        string kind, int? screenshotIndex, bool publicOnly, CancellationToken ct)
    {
        // The result is discarded; the call runs for any exception it raises for this application.
        // The fourth argument fills its client parameter with the same flag.
        await catalog.GetApplicationAsync(applicationId, publicOnly, ct, publicOnly);
        var app = data.Applications.Single(x => x.Id == applicationId);
        // A null screenshot index or one out of range yields null, which becomes a not-found
        // result below.
        var key = kind switch
        {
            "icon" => app.IconObjectKey,
            "cover" => app.CoverImageObjectKey,
            "screenshot" when screenshotIndex is >= 0 && screenshotIndex <
                app.ScreenshotObjectKeys.Count => app.ScreenshotObjectKeys[screenshotIndex.Value],
            _ => null
        };
        // A key recorded in the database whose object is missing from storage is also reported as
        // not found.
        if (key is null || !await storage.ExistsAsync(key, ct))
            throw new NotFoundException("Catalog image not found.");
        return (await storage.OpenReadAsync(key, ct),
            key.EndsWith(".png", StringComparison.Ordinal) ? "image/png" : "image/jpeg");
    }

    internal static bool HasValidDimensions(ReadOnlySpan<byte> bytes, string mime)
    {
        int width, height;
        if (mime == "image/png")
        {
            // At least 24 bytes are needed: the 8-byte signature, then the 4-byte chunk length,
            // "IHDR" at offset 12, the width at 16 and the height at 20.
            if (bytes.Length < 24 || !
                bytes[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) ||
                !bytes.Slice(12, 4).SequenceEqual("IHDR"u8))
            {
                return false;
            }
            // A value above int.MaxValue turns negative in the cast and then fails the range
            // check.
            width = (int)BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(16, 4));
            height = (int)BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(20, 4));
        }
        else
        {
            // Data must start with FF D8; width and height stay 0 unless a frame header is found,
            // which makes the final check fail.
            if (bytes.Length < 12 || bytes[0] != 0xFF || bytes[1] != 0xD8) return false;
            width = height = 0;
            var index = 2;
            while (index + 4 < bytes.Length)
            {
                // JPEG marker stuffing can repeat 0xFF before the next marker byte.
                // Requiring the loop guard to see the next byte after skipping fill
                // bytes also prevents an index read past a truncated final 0xFF.
                if (bytes[index++] != 0xFF) return false;
                while (index < bytes.Length && bytes[index] == 0xFF) index++;
                if (index >= bytes.Length) return false;
                var marker = bytes[index++];
                // These markers carry no length field, so the walk moves straight on to the next
                // marker.
                if (marker is 0xD8 or 0xD9) continue;
                // Start-of-scan starts entropy data; validating later bytes would be a format
                // parser, not the small dimension guard this endpoint needs.
                if (marker == 0xDA) break;
                // The length field counts its own two bytes, so a value under 2 is malformed, and
                // the segment must fit in the data.
                if (index + 2 > bytes.Length) return false;
                var length = BinaryPrimitives.ReadUInt16BigEndian(bytes[index..]);
                if (length < 2 || index + length > bytes.Length) return false;
                // These are the start-of-frame markers; C4, C8 and CC are excluded because they
                // are not frame headers.
                if (marker is (0xC0 or 0xC1 or 0xC2 or 0xC3 or 0xC5 or 0xC6 or 0xC7
                    or 0xC9 or 0xCA or 0xCB or 0xCD or 0xCE or 0xCF))
                {
                    if (length < 7) return false;
                    // After the length field come one precision byte, then a 2-byte height and a
                    // 2-byte width, which is why length must be at least 7.
                    height = BinaryPrimitives.ReadUInt16BigEndian(bytes[(index + 3)..]);
                    width = BinaryPrimitives.ReadUInt16BigEndian(bytes[(index + 5)..]);
                    break;
                }
                // index is still on the length field, and the length includes those two bytes, so
                // this lands on the next marker.
                index += length;
            }
        }
        // Each side must be 1–8192 and the area at most 20,000,000: 4000×5000 passes exactly,
        // while 5000×5000 = 25,000,000 fails.
        return width is >= 1 and <= 8192 && height is >= 1 and <= 8192 &&
            (long)width * height <= 20_000_000;
    }
}
