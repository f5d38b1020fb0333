/*
 * Keeps the donation-page settings, QR channels, bank details and donation-history switch as one
 * JSON blob on the single SystemSettings row. Reads deserialize that blob and project it into
 * panel, public or admin views. Writes check the actor's permission and the optimistic revision,
 * build a changed copy with `with`, then Persist serializes it back, records an audit entry and
 * saves. QR uploads are validated in memory and written to object storage under a fresh version
 * key before the settings point at them. OpenQrAsync serves only the version the settings
 * currently reference.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Contracts;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;
using System.IO;

namespace SoldaFen.Application.Services;

public sealed class StarlightService(
    ISoldaFenDataSession data,
    IClock clock,
    IStorageProvider storage,
    PaymentConfiguration legacy)
{
    /// <summary>
    /// 2 × 1024 × 1024 bytes, the 2 MB limit named in the upload error.
    /// </summary>
    public const int MaxQrBytes = 2_097_152;
    public StarlightPanelSettings GetPanel()
        => Read(Settings()).Panel;

    public StarlightPublicChannels GetChannels(bool development)
        => ToPublic(Read(Settings()), development);
    public DonationHistorySettings GetDonationHistorySettings(Guid actor)
    {
        // Any active Admin or SuperAdmin passes here, while other admin operations use the
        // stricter RequireOwner.
        if (!data.Users.Any(x => x.Id == actor && x.Status == UserStatus.Active
            && (x.PermissionLevel == PermissionLevel.Admin || x.PermissionLevel == PermissionLevel.SuperAdmin)))
            throw new ForbiddenException("Active Admin permission required.");
        var settings = Settings();
        // A blob that never set the flag reports history as visible.
        return new(settings.StarlightRevision, Read(settings).ShowDonationHistory ?? true);
    }
    public async Task<DonationHistorySettings> SaveDonationHistorySettingsAsync(Guid actor, DonationHistorySettings request, CancellationToken ct)
    {
        var current = GetDonationHistorySettings(actor);
        var settings = Settings();
        RequireRevision(settings, request.Revision);
        // An unchanged value returns without saving or auditing, but only after the revision
        // check, so a stale revision still conflicts.
        if (request.Visible == current.Visible)
            return current;
        var value = Read(settings) with { ShowDonationHistory = request.Visible };
        await Persist(actor, settings, value, $"DonationHistoryVisibilityChanged:{request.Visible}", ct);
        // Reports the revision as Persist left it on the settings entity.
        return new(settings.StarlightRevision, request.Visible);
    }
    public void RequireDonationHistoryVisible()
    {
        // Only an explicit false hides history; null counts as visible.
        if (Read(Settings()).ShowDonationHistory == false)
            throw new ForbiddenException("Donation history is currently hidden.");
    }

    public StarlightAdminSettings GetAdmin(Guid actor, bool development)
    {
        RequireOwner(actor);
        var settings = Settings();
        return ToAdmin(settings.StarlightRevision, Read(settings), development);
    }

    public async Task<StarlightAdminSettings> SaveAsync(
        Guid actor,
        StarlightSettingsRequest request,
        bool development,
        CancellationToken ct)
    {
        RequireOwner(actor);
        var settings = Settings();
        RequireRevision(settings, request.Revision);
        // Both nested objects are required; every string field inside is validated by Clean.
        if (request.Panel == null || request.Bank == null)
            throw new ValidationException("Invalid Starlight settings.");
        var current = Read(settings);
        // The final argument is false here, while the development placeholder in ToPublic passes
        // true.
        var bank = new StarlightBankDetails(
            Clean(request.Bank.Recipient, 120), Clean(request.Bank.Bank, 120),
            Clean(request.Bank.Account, 100), Clean(request.Bank.Branch, 160),
            Clean(request.Bank.Note, 300), false);
        // Incomplete bank details may still be saved as long as bank transfer stays disabled.
        if (request.ShowBank && !Complete(bank))
            throw new ValidationException("Complete the bank details before enabling bank transfer.");
        // QR versions and timestamps are carried over unchanged; only the recipient names come
        // from the request.
        var updated = current with
        {
            Panel = request.Panel, ShowBank = request.ShowBank, Bank = bank,
            Alipay = current.Alipay with { Recipient = Clean(request.AlipayRecipient, 160) },
            Wechat = current.Wechat with { Recipient = Clean(request.WechatRecipient, 160) }
        };
        await Persist(actor, settings, updated, "StarlightSettingsChanged", ct);
        return ToAdmin(settings.StarlightRevision, updated, development);
    }

    public async Task<StarlightAdminSettings> UploadAsync(Guid actor, string channel, long revision, Stream image, long length, string mime, bool development, CancellationToken ct)
    {
        RequireOwner(actor);
        CheckChannel(channel);
        var settings = Settings();
        RequireRevision(settings, revision);
        // 45 bytes is the smallest possible PNG shape: an 8-byte signature, a 25-byte IHDR chunk
        // and a 12-byte IEND chunk.
        if (length is < 45 or > MaxQrBytes || mime != "image/png")
            throw new ValidationException("Select an original PNG QR image up to 2 MB.");
        // The cast cannot overflow because length is already capped at MaxQrBytes.
        var buffer = new byte[(int)length];
        try { await image.ReadExactlyAsync(buffer, ct); }
        catch (EndOfStreamException) { throw new ValidationException("The QR image is incomplete."); }
        // The stream must end exactly at the declared length, so one extra readable byte rejects
        // the upload.
        if (await image.ReadAsync(new byte[1], ct) != 0 || !ValidQrImage(buffer))
            throw new ValidationException("Select a valid PNG QR image between 128 and 4096 pixels.");
        var current = Read(settings);
        // A new Guid per upload gives each image its own storage key, so an earlier object is
        // never overwritten.
        var version = Channel(current, channel) with { Version = Guid.NewGuid(), UpdatedAtUtc = clock.UtcNow };
        var value = channel == "alipay" ? current with { Alipay = version } : current with { Wechat = version };
        var key = ObjectKey(channel, version.Version!.Value);
        using var stream = new MemoryStream(buffer, false);
        // The object is stored with its lowercase hex SHA-256 before the settings change. If
        // Persist then fails, the settings keep the previous version.
        await storage.StoreVerifiedAsync(key, stream, length, Convert.ToHexString(SHA256.HashData(buffer)).ToLowerInvariant(), ct);
        // Cancellation is rethrown without the warning; every other failure is logged and
        // rethrown.
        try { await Persist(actor, settings, value, $"StarlightQrChanged:{channel}", ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            System.Diagnostics.Trace.TraceWarning("Starlight QR update could not be confirmed for {0}.", channel);
            throw;
        }
        return ToAdmin(settings.StarlightRevision, value, development);
    }

    public async Task<Stream> OpenQrAsync(string channel, Guid version, CancellationToken ct)
    {
        CheckChannel(channel);
        var current = Read(Settings());
        var item = Channel(current, channel);
        // A stored image for an older version is still reported as not found once the settings
        // reference a newer one.
        if (item.Version != version || !await storage.ExistsAsync(ObjectKey(channel, version), ct))
            throw new NotFoundException("Starlight QR image unavailable.");
        return await storage.OpenReadAsync(ObjectKey(channel, version), ct);
    }
    private StarlightAdminSettings ToAdmin(long revision, Configuration value, bool development) =>
        new(new(revision, value.Panel, value.Alipay.Recipient, value.Wechat.Recipient,
            value.ShowBank == true, value.Bank), ToPublic(value, development));

    private StarlightPublicChannels ToPublic(Configuration value, bool development)
    {
        // Bank details become public only when enabled and complete.
        var bank = value.ShowBank == true && Complete(value.Bank) ? value.Bank : null;
        // The demo bank appears only in development and only when ShowBank was never set; an
        // explicit false shows no bank.
        if (value.ShowBank == null && development)
            bank = new("STARLIGHT DEMO", "TEST BANK", "TEST-ONLY · NO TRANSFERS", "DEMO BRANCH", "DEMO DATA", true);
        return new(
            ToPublicQr("alipay", value.Alipay, 1),
            ToPublicQr("wechat", value.Wechat, null),
            bank) { ShowDonationHistory = value.ShowDonationHistory ?? true };
    }

    private StarlightQrChannel ToPublicQr(string channel, Qr qr, int? provider)
    {
        // An uploaded QR takes precedence and is linked by its version in hyphenated D format.
        if (qr.Version != null) return new($"api/starlight/qr/{channel}/{qr.Version:D}", qr.Recipient, qr.UpdatedAtUtc);
        // A legacy image is accepted only as an absolute HTTPS, non-loopback URL whose path is not
        // the placeholder file.
        var item = legacy.IsPlaceholder ? null : legacy.Channels.FirstOrDefault(item =>
            item.Provider == provider && Uri.TryCreate(item.QrImageUrl, UriKind.Absolute, out var uri) &&
            uri.Scheme == Uri.UriSchemeHttps && !uri.IsLoopback &&
            !uri.AbsolutePath.EndsWith("/qr-placeholder.png", StringComparison.OrdinalIgnoreCase));
        // With no usable image the recipient is blank. Otherwise the channel's own recipient is
        // used, falling back to the legacy one when empty.
        return new(item?.QrImageUrl, item is null ? "" : qr.Recipient.Length == 0 ? legacy.Recipient : qr.Recipient, null);
    }

    private async Task Persist(Guid actor, SystemSettings settings, Configuration value, string action, CancellationToken ct)
    {
        // The old revision is captured before UpdateStarlight so the audit entry records both
        // before and after values.
        var revision = settings.StarlightRevision;
        settings.UpdateStarlight(JsonSerializer.Serialize(value), clock.UtcNow);
        data.Add(new AdminAuditLog(actor, action, nameof(SystemSettings), settings.Id.ToString(),
            revision.ToString(System.Globalization.CultureInfo.InvariantCulture),
            settings.StarlightRevision.ToString(System.Globalization.CultureInfo.InvariantCulture), null, clock.UtcNow));
        await data.SaveChangesAsync(ct);
    }

    /// <summary>
    /// SingleOrDefault also throws if more than one settings row exists.
    /// </summary>
    private SystemSettings Settings() => data.Settings.SingleOrDefault()
        ?? throw new NotFoundException("System settings are not initialized.");
    /// <summary>
    /// The literal "{}" and a null deserialization both fall back to Configuration.Empty.
    /// </summary>
    private static Configuration Read(SystemSettings settings) => settings.StarlightJson == "{}"
         ? Configuration.Empty : JsonSerializer.Deserialize<Configuration>(settings.StarlightJson)
         ?? Configuration.Empty;
    private static void RequireRevision(SystemSettings settings, long revision)
    {
        if (revision != settings.StarlightRevision)
            throw new ConflictException("Starlight settings changed. Refresh and retry.");
    }
    private void RequireOwner(Guid actor)
    {
        if (!data.Users.Any(x => x.Id == actor && x.Status == UserStatus.Active
            && x.PermissionLevel == PermissionLevel.SuperAdmin))
            throw new ForbiddenException("System owner required.");
    }
    private static Qr Channel(Configuration settings, string channel) => channel == "alipay" ? settings.Alipay : settings.Wechat;
    /// <summary>
    /// Storage keys use the 32-digit N format, while public URLs use D.
    /// </summary>
    private static string ObjectKey(string channel, Guid version) => $"starlight/{channel}/{version:N}.png";
    private static void CheckChannel(string channel)
    { if (channel != "alipay" && channel != "wechat") throw new NotFoundException("Starlight QR image unavailable."); }
    /// <summary>
    /// The note is optional; the other four fields must be non-empty after trimming.
    /// </summary>
    private static bool Complete(StarlightBankDetails bank) => bank.Recipient.Length > 0 &&
        bank.Bank.Length > 0 && bank.Account.Length > 0 && bank.Branch.Length > 0;
    private static string Clean(string? value, int max)
    {
        var text = value?.Trim() ?? "";
        // The length limit applies after trimming, and any control character, including a newline,
        // rejects the field.
        if (text.Length > max || text.Any(char.IsControl)) throw new ValidationException("One or more Starlight fields are invalid.");
        return text;
    }
    private static bool ValidQrImage(ReadOnlySpan<byte> bytes)
    {
        // Width and height sit at offsets 16 and 20: 8 signature bytes plus the IHDR length and
        // type fields.
        if (!CatalogMediaService.HasValidDimensions(bytes, "image/png")) return false;
        var width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.Slice(16, 4));
        var height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.Slice(20, 4));
        if (width is < 128 or > 4096 || height is < 128 or > 4096) return false;
        var sawData = false;
        var offset = 8;
        // Each chunk has 12 bytes of overhead: a 4-byte length, a 4-byte type and a 4-byte CRC
        // around its data.
        while (offset <= bytes.Length - 12)
        {
            var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes[offset..]);
            // The comparison is done in ulong, so a huge declared length cannot overflow the
            // bounds check.
            if (length > (ulong)bytes.Length - (ulong)offset - 12) return false;
            var type = bytes.Slice(offset + 4, 4);
            // The CRC covers the chunk type and data but not the length field.
            var signed = bytes.Slice(offset + 4, (int)length + 4);
            var crc = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes[(offset + 8 + (int)length)..]);
            if (PngChecksum(signed) != crc) return false;
            // The first chunk must be a 13-byte IHDR.
            if (offset == 8 && (length != 13 || !type.SequenceEqual("IHDR"u8))) return false;
            if (type.SequenceEqual("IDAT"u8) && length > 0) sawData = true;
            offset += (int)length + 12;
            // IEND must be empty and end exactly at the buffer's end, and at least one non-empty
            // IDAT must have appeared, so trailing bytes fail.
            if (type.SequenceEqual("IEND"u8)) return sawData && length == 0 && offset == bytes.Length;
        }
        // Running out of bytes without reaching IEND means the image is rejected.
        return false;
    }
    private static uint PngChecksum(ReadOnlySpan<byte> bytes)
    {
        // This is the bit-reflected CRC-32 used by PNG: it starts from all ones and complements
        // the result.
        const uint polynomial = 0xEDB88320; var value = uint.MaxValue;
        foreach (var item in bytes)
        {
            value ^= item;
            for (var bit = 0; bit < 8; bit++) value = (value >> 1) ^ ((value & 1) == 0 ? 0 : polynomial);
        }
        return ~value;
    }
    /// <summary>
    /// A null Version means no image has been uploaded for the channel.
    /// </summary>
    private sealed record Qr(string Recipient = "", Guid? Version = null, DateTimeOffset? UpdatedAtUtc = null);
    /// <summary>
    /// The nullable flags keep "never set" apart from an explicit false, which ToPublic and the
    /// history checks rely on.
    /// </summary>
    private sealed record Configuration(StarlightPanelSettings Panel, Qr Alipay, Qr Wechat,
        bool? ShowBank, StarlightBankDetails Bank, bool? ShowDonationHistory = null)
    {
        /// <summary>
        /// The default enables all four panel options, leaves both QR channels empty and keeps
        /// every flag unset.
        /// </summary>
        public static Configuration Empty { get; } = new(
            new(true, true, true, true), new(), new(), null,
            new("", "", "", "", "", false), null);
    }
}
