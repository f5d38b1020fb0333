/*
 * Unit tests for rules that run without a server: UI translations, account input checks, release
 * and showcase package validation, the package handoff archive, and subscription time arithmetic.
 * Zip and Png build small inputs in memory and are also called from the other test classes, for
 * installer packages and feedback attachments. Each test pairs accepted inputs with refused ones.
 * Depending on the rule, a refusal surfaces as ValidationException, ConflictException,
 * InvalidDataException or ArgumentOutOfRangeException.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using SoldaFen.Application.Common;
using SoldaFen.Application.Services;
using SoldaFen.Common;
using SoldaFen.Contracts;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;
using SoldaFen.Domain.Services;

namespace SoldaFen.Tests;

public class RulesTests
{
    /// <summary>
    /// The archive is opened with leaveOpen so that the buffer outlives it. ToArray runs only after
    /// the archive's using block, because the archive writes its central directory when disposed.
    /// Each entry stream is closed before the next entry is created.
    /// </summary>
    internal static byte[] Zip(params (string Name, string Content)[] entries)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var (name, content) in entries)
            {
                using var stream = zip.CreateEntry(name).Open();
                stream.Write(Encoding.UTF8.GetBytes(content));
            }
        return buffer.ToArray();
    }

    /// <summary>
    /// Fills only 33 bytes: the fixed lead-in, the IHDR length and tag, then big-endian width and
    /// height at offsets 16 and 20. Everything after that, including the checksum, stays zero, so
    /// different sizes give different bytes and hashes.
    /// </summary>
    internal static byte[] Png(int width, int height)
    {
        var bytes = new byte[33];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13 }.CopyTo(bytes, 0);
        "IHDR"u8.CopyTo(bytes.AsSpan(12));
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(16), (uint)width);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(20), (uint)height);
        return bytes;
    }

    [Fact]
    public void UiLanguage_translates_client_mail_and_server_texts_and_keeps_unknown_ones_in_English()
    {
        // Text matches both bare and region-qualified language tags, and it returns the English
        // input unchanged when no entry exists.
        Assert.Equal(("登录", "サインイン"), (UiLanguage.Text("Sign in", "zh-CN"), UiLanguage.Text("Sign in", "ja")));
        const string mail = "Your SoldaFen verification code is:";
        Assert.Equal(("你的 SoldaFen 验证码是：", "SoldaFen の確認コード："), (UiLanguage.Text(mail, "zh"), UiLanguage.Text(mail, "ja-JP")));
        Assert.Equal(("凭据无效。", "認証情報が無効です。"), (UiLanguage.Text("Invalid credentials.", "zh-CN"), UiLanguage.Text("Invalid credentials.", "ja-JP")));
        Assert.Equal("Not a known text", UiLanguage.Text("Not a known text", "zh-CN"));
    }

    [Fact]
    public void AccountRules_accept_valid_input_and_refuse_weak_reserved_or_malformed_input()
    {
        // Valid calls return normally and failures throw. Email also returns the address
        // lowercased.
        AccountRules.Username("reader.one");
        AccountRules.Password("Tr0ub4dor&3", "Tr0ub4dor&3");
        Assert.Equal("someone@example.com", AccountRules.Email("Someone@Example.com"));
        // A name that is too short, a weak password or a mismatched confirmation is a validation
        // error, while the reserved system name is a conflict. Addresses with a display name, or
        // with a bare host, are refused.
        Assert.Throws<ValidationException>(() => AccountRules.Username("short"));
        Assert.Throws<ConflictException>(() => AccountRules.Username("soldafen-system-owner"));
        Assert.Throws<ValidationException>(() => AccountRules.Password("Password1", "Password1"));
        Assert.Throws<ValidationException>(() => AccountRules.Password("Tr0ub4dor&3", "Tr0ub4dor&4"));
        Assert.Throws<ValidationException>(() => AccountRules.Email("Someone <someone@example.com>"));
        Assert.Throws<ValidationException>(() => AccountRules.Email("someone@localhost"));
    }

    [Fact]
    public void Release_preflight_checks_paths_duplicates_and_the_entry_executable()
    {
        // Only relative paths with forward slashes pass; parent, rooted, backslash,
        // drive-qualified and empty-segment forms are all refused.
        Assert.True(ReleasePackagePreflight.IsSafeFilePath("bin/app.exe"));
        Assert.False(ReleasePackagePreflight.IsSafeFilePath("../app.exe"));
        Assert.False(ReleasePackagePreflight.IsSafeFilePath("/app.exe"));
        Assert.False(ReleasePackagePreflight.IsSafeFilePath("bin\\app.exe"));
        Assert.False(ReleasePackagePreflight.IsSafeFilePath("C:app.exe"));
        Assert.False(ReleasePackagePreflight.IsSafeFilePath("bin//app.exe"));
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, Zip(("bin/app.exe", "MZ"), ("readme.txt", "hi")));
            // The entry executable must exist at its exact path in the archive, so a root-level
            // app.exe does not satisfy bin/app.exe.
            ReleasePackagePreflight.Validate(path, "bin/app.exe");
            Assert.Throws<ValidationException>(() => ReleasePackagePreflight.Validate(path, "app.exe"));
            File.WriteAllBytes(path, Zip(("app.exe", "MZ"), ("../evil.dll", "x")));
            Assert.Throws<ValidationException>(() => ReleasePackagePreflight.Validate(path, "app.exe"));
            // Entry names that differ only in case count as duplicates, and a file that is not a
            // zip is reported as a validation error.
            File.WriteAllBytes(path, Zip(("app.exe", "MZ"), ("APP.EXE", "x")));
            Assert.Throws<ValidationException>(() => ReleasePackagePreflight.Validate(path, "app.exe"));
            File.WriteAllText(path, "not a zip");
            Assert.Throws<ValidationException>(() => ReleasePackagePreflight.Validate(path, "app.exe"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Showcase_package_reads_html_and_zip_and_refuses_bad_packages()
    {
        // A single HTML file is stored under the name index.html.
        var single = ShowcasePackage.Read("<p>hi</p>"u8.ToArray(), singleHtml: true);
        Assert.Equal(["index.html"], single.Keys);
        // Links are resolved relative to the file that holds them. The stylesheet's ../img/a.png
        // therefore resolves from css/ to the bundled image, the fragment link is accepted, and
        // all three files pass.
        var files = ShowcasePackage.Read(Zip(("index.html", "<img src=\"img/a.png\"><a href=\"#top\">x</a>"), ("img/a.png", "png"), ("css/s.css", "body{background:url('../img/a.png')}")));
        Assert.Equal(3, files.Count);
        // The archive is refused when it has no index.html, references a missing script, contains
        // an executable, links above the root, or is not a zip at all.
        Assert.Throws<ValidationException>(() => ShowcasePackage.Read(Zip(("page.html", "x"))));
        Assert.Throws<ValidationException>(() => ShowcasePackage.Read(Zip(("index.html", "<script src=\"missing.js\"></script>"))));
        Assert.Throws<ValidationException>(() => ShowcasePackage.Read(Zip(("index.html", "x"), ("tool.exe", "MZ"))));
        Assert.Throws<ValidationException>(() => ShowcasePackage.Read(Zip(("index.html", "<a href=\"../../x.html\">x</a>"))));
        Assert.Throws<ValidationException>(() => ShowcasePackage.Read("not a zip"u8.ToArray()));
    }

    [Fact]
    public void Package_handoff_archive_round_trips_and_refuses_altered_images()
    {
        var png = Png(2, 3);
        var sha = PackageHandoffArchive.Sha(png);
        // The media file is stored under a path built from its own hash, and the manifest holds
        // English text only.
        var media = new HandoffMedia("Icon", 0, "icon", $"media/{sha}.png", sha, png.Length, 2, 3, "png");
        var manifest = new PackageHandoff(1, "SoldaFenPackage", "demo-app", Guid.NewGuid(), "Software", "rev1", DateTimeOffset.UtcNow,
            [new("en", "Title", "Demo")], [media]) { Channel = 1, Version = "1.0.0", PackageSha256 = new string('a', 64) };
        var path = Path.Combine(Path.GetTempPath(), $"handoff-{Guid.NewGuid():N}.zip");
        try
        {
            PackageHandoffArchive.Write(path, new HandoffBundle(manifest, new Dictionary<string, byte[]> { [media.RelativePath] = png }));
            var read = PackageHandoffArchive.Read(path);
            Assert.Equal("demo-app", read.Manifest.AppKey);
            // Asking for Japanese text falls back to the English entry.
            Assert.Equal("Demo", PackageHandoffArchive.Text(read.Manifest, "Title", "ja"));
            Assert.Equal(png, read.Files[media.RelativePath]);
            // Swapping in a 2 by 4 image changes the height bytes, so the content no longer
            // matches the recorded hash and Verify throws InvalidDataException.
            Assert.Throws<InvalidDataException>(() => PackageHandoffArchive.Verify(new HandoffBundle(manifest, new Dictionary<string, byte[]> { [media.RelativePath] = Png(2, 4) })));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Subscription_time_freezes_in_free_mode_and_resumes_in_subscription_mode()
    {
        var start = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var user = Guid.NewGuid();
        // Creates an admin grant ledger entry with the given sequence. Sequences 1 and 3
        // interleave with mode-change versions 2 and 4, ordering the events as: grant on day 0,
        // switch to paid on day 10, grant on day 15, switch to free on day 20.
        SubscriptionLedgerEntry Grant(int months, DateTimeOffset at, long sequence)
        {
            var entry = new SubscriptionLedgerEntry(user, SubscriptionLedgerType.AdminGrant, months, null, at, $"g{sequence}", at, null, null, null, "test");
            entry.SetSequence(sequence);
            return entry;
        }
        var toPaid = new PlatformModeChange(PlatformAccessMode.Free, PlatformAccessMode.Subscription, 2, user, "paid", start.AddDays(10));
        var toFree = new PlatformModeChange(PlatformAccessMode.Subscription, PlatformAccessMode.Free, 4, user, "free", start.AddDays(20));
        var grants = new[] { Grant(1, start, 1), Grant(1, start.AddDays(15), 3) };

        // On day 5 no switch to Subscription has happened yet, so the granted month is frozen and
        // counted as pending.
        var pending = FrozenSubscription.Calculate(grants[..1], [], start.AddDays(5));
        Assert.True(pending.IsFrozen);
        Assert.Equal(1, pending.PendingMonths);

        // On day 16 both months run from the switch on day 10, so the projected expiry is day 10
        // plus 2 months.
        var paid = FrozenSubscription.Calculate(grants, [toPaid], start.AddDays(16));
        Assert.False(paid.IsFrozen);
        Assert.Equal(start.AddDays(10).AddMonths(2), paid.ProjectedExpiresAtUtc);

        // After the return to Free on day 20 the clock stops. The remaining time, that expiry
        // minus day 20, is still intact on day 100, and the frozen subscription counts as active.
        var frozen = FrozenSubscription.Calculate(grants, [toPaid, toFree], start.AddDays(100));
        Assert.True(frozen.IsFrozen);
        Assert.Equal((start.AddDays(10).AddMonths(2) - start.AddDays(20)).Ticks, frozen.RemainingTicks);
        Assert.True(frozen.IsActive);
    }

    [Fact]
    public void Subscription_period_extends_from_a_future_expiry_or_from_now()
    {
        var now = new DateTimeOffset(2026, 1, 31, 0, 0, 0, TimeSpan.Zero);
        // With no expiry the month is added to now, and AddMonths clamps January 31 to February
        // 28. A future expiry is extended from itself, a past one from now, and zero months
        // throws.
        Assert.Equal(new DateTimeOffset(2026, 2, 28, 0, 0, 0, TimeSpan.Zero), SubscriptionPeriod.Extend(null, now, 1));
        Assert.Equal(now.AddDays(10).AddMonths(2), SubscriptionPeriod.Extend(now.AddDays(10), now, 2));
        Assert.Equal(now.AddMonths(1), SubscriptionPeriod.Extend(now.AddDays(-3), now, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => SubscriptionPeriod.Extend(null, now, 0));
    }
}
