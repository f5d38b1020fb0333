/*
 * Tests infrastructure pieces directly, without the HTTP host: migrations and seeding,
 * transactions, access tokens and session resolution, file storage, and the release installer.
 * Database tests open a connection through TestDatabase and run SoldaFenDatabase.Initialize to
 * apply the migrations and seed data. When a test must see only what was committed, it builds
 * further contexts on that same connection. Storage and installer tests each work in a new
 * temporary directory.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Application.Services;
using SoldaFen.Contracts;
using SoldaFen.Domain.Entities;
using SoldaFen.Infrastructure.Distribution;
using SoldaFen.Infrastructure.Persistence;
using SoldaFen.Infrastructure.Security;
using SoldaFen.Infrastructure.Storage;

namespace SoldaFen.Tests;

public class InfrastructureTests
{
    /// <summary>
    /// A real system clock, shared by all tests, is used wherever a clock is needed.
    /// </summary>
    private static readonly SystemClock Clock = new();

    /// <summary>
    /// Counts the application's tables through the standard information_schema view, leaving out
    /// the migrations history table so that a full rollback reads as zero. The connection that EF
    /// Core hands back may be closed, so it is opened before the raw command runs.
    /// </summary>
    private static int TableCount(SoldaFenDbContext context)
    {
        var connection = context.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open) connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT count(*) FROM information_schema.tables WHERE table_schema = 'public' AND table_name <> '__EFMigrationsHistory'";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    [Fact]
    public void Migrations_apply_in_order_seed_settings_and_roll_back()
    {
        using var context = TestDatabase.Context(TestDatabase.Create());
        SoldaFenDatabase.Initialize(context, Clock);
        // After initialization the schema has 20 tables, the four migrations are recorded in this
        // order, and exactly one settings row has been seeded.
        Assert.Equal(20, TableCount(context));
        Assert.Equal(["20260901000000_InitialCreate", "20260925090000_AddCatalogScreenshots", "20261001000000_AddAccountSecurityAndHub", "20261101000000_AddAuthenticatorDevices"], context.Database.GetAppliedMigrations());
        Assert.Single(((ISoldaFenDataSession)context).Settings);
        // Migrating to target 0 reverts every applied migration, after which the table count reads
        // zero.
        context.GetService<IMigrator>().Migrate("0");
        Assert.Equal(0, TableCount(context));
    }

    [Fact]
    public async Task A_transaction_that_throws_leaves_nothing_saved()
    {
        var connection = TestDatabase.Create();
        // Setup runs in its own context, which is disposed at once, so the context under test
        // starts with nothing tracked.
        using (var setup = TestDatabase.Context(connection)) SoldaFenDatabase.Initialize(setup, Clock);
        using var context = TestDatabase.Context(connection);
        ISoldaFenDataSession data = context;
        // The category is saved inside the transaction and the delegate then throws. The
        // ConflictException reaches the caller, and a fresh context on the same connection finds
        // no categories, so the save was rolled back.
        await Assert.ThrowsAsync<ConflictException>(() => data.ExecuteInTransactionAsync<int>(async ct =>
        {
            data.Add(new SoftwareCategory("Tools"));
            await data.SaveChangesAsync(ct);
            throw new ConflictException("stop");
        }));
        using var fresh = TestDatabase.Context(connection);
        Assert.Empty(((ISoldaFenDataSession)fresh).Categories);
    }

    [Fact]
    public async Task Tokens_round_trip_and_a_changed_security_version_is_refused()
    {
        var connection = TestDatabase.Create();
        using var context = TestDatabase.Context(connection);
        SoldaFenDatabase.Initialize(context, Clock);
        ISoldaFenDataSession data = context;
        // The token service is given a 32-character signing key and a one-hour lifetime; a newly
        // created user carries permission level 2.
        var tokens = new JwtAccessTokenService(new string('k', 32), Clock, TimeSpan.FromHours(1));
        var user = User.Create("token.user", "hash", Clock.UtcNow);
        data.Add(user);
        await data.SaveChangesAsync();
        var principal = tokens.Validate(tokens.Create(user).Value);
        Assert.Equal(user.Id, principal.UserId);
        Assert.Equal(2, principal.PermissionLevel);
        // The resolver accepts the principal until InvalidateSessions is saved. After that, the
        // same validly signed token resolves to null.
        var resolver = new AuthenticatedUserService(data, Clock);
        Assert.NotNull(resolver.Resolve(principal));
        user.InvalidateSessions(Clock.UtcNow);
        await data.SaveChangesAsync();
        Assert.Null(resolver.Resolve(principal));
        // A token checked by a service holding a different key fails with ForbiddenException.
        Assert.Throws<ForbiddenException>(() => new JwtAccessTokenService(new string('x', 32), Clock, TimeSpan.FromHours(1)).Validate(tokens.Create(user).Value));
        // Guest tokens validate and carry a grant version, but the user resolver returns null for
        // them.
        var guest = tokens.Validate(tokens.CreateGuest(Guid.NewGuid(), Guid.NewGuid(), Clock.UtcNow.AddMinutes(5)).Value);
        Assert.NotNull(guest.GuestGrantVersion);
        Assert.Null(resolver.Resolve(guest));
    }

    [Fact]
    public async Task Storage_refuses_a_wrong_sha256_and_leaves_nothing_behind()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var storage = new FileSystemStorage(root);
        var bytes = "content"u8.ToArray();
        // The expected hash is lowercase hex. A hash that does not match throws, and no file of
        // any kind remains under the root afterwards.
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        await Assert.ThrowsAsync<ValidationException>(() => storage.StoreVerifiedAsync("catalog/a.bin", new MemoryStream(bytes), bytes.Length, new string('0', 64)));
        Assert.Empty(Directory.GetFiles(root, "*", SearchOption.AllDirectories));
        await storage.StoreVerifiedAsync("catalog/a.bin", new MemoryStream(bytes), bytes.Length, sha);
        await using (var read = await storage.OpenReadAsync("catalog/a.bin")) Assert.Equal(bytes.Length, read.Length);
        // Deleting the same file twice does not throw, and a relative path that climbs out of the
        // root is refused with ValidationException.
        await storage.DeleteAsync("catalog/a.bin");
        await storage.DeleteAsync("catalog/a.bin");
        Assert.False(await storage.ExistsAsync("catalog/a.bin"));
        await Assert.ThrowsAsync<ValidationException>(() => storage.ExistsAsync("../outside"));
    }

    [Fact]
    public async Task Release_installer_installs_rolls_back_and_refuses_a_wrong_hash()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var installer = new AtomicReleasePackageInstaller();
        // Builds a manifest for the demo-app key whose hash is computed from the archive, unless a
        // different hash is passed in to force a mismatch.
        ReleaseManifestResponse Manifest(string version, byte[] zip, string? sha = null) => new(Guid.NewGuid(), Guid.NewGuid(), "demo-app", "Demo", version, 1, 1,
            "app.exe", "key", zip.Length, sha ?? PackageHandoffArchive.Sha(zip), "1.0.0", null);
        var first = RulesTests.Zip(("app.exe", "v1"));
        var second = RulesTests.Zip(("app.exe", "v2"));
        // After two installs, the current version follows the latest one.
        await installer.InstallAsync(Manifest("1.0.0", first), new MemoryStream(first), root);
        await installer.InstallAsync(Manifest("2.0.0", second), new MemoryStream(second), root);
        Assert.Equal("2.0.0", (await installer.GetCurrentAsync("demo-app", root))!.Version);
        // Rolling back to 1.0.0 switches to its retained files, whose entry executable still holds
        // v1.
        var back = await installer.RollbackAsync("demo-app", "1.0.0", "app.exe", root);
        Assert.Equal("v1", File.ReadAllText(installer.ResolveEntryExecutable(back, root)));
        var third = RulesTests.Zip(("app.exe", "v3"));
        // A manifest hash that does not match the archive is refused. The current version stays
        // 1.0.0 and no 3.0.0 directory is left under apps/demo-app/versions.
        await Assert.ThrowsAsync<ValidationException>(() => installer.InstallAsync(Manifest("3.0.0", third, new string('a', 64)), new MemoryStream(third), root));
        Assert.Equal("1.0.0", (await installer.GetCurrentAsync("demo-app", root))!.Version);
        Assert.False(Directory.Exists(Path.Combine(root, "apps", "demo-app", "versions", "3.0.0")));
    }
}
