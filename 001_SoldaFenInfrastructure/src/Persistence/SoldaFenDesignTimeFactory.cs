/*
 * Creates a PostgreSQL-backed SoldaFenDbContext for EF Core design-time tools such as migrations,
 * taking the connection string from environment variables or a local default.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Npgsql.EntityFrameworkCore.PostgreSQL;

namespace SoldaFen.Infrastructure.Persistence;

public sealed class SoldaFenDesignTimeFactory : IDesignTimeDbContextFactory<SoldaFenDbContext>
{
    /// <summary>
    /// The args passed by the tooling are ignored; only environment variables pick the connection.
    /// </summary>
    public SoldaFenDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<SoldaFenDbContext>();
        // SOLDAFEN_SCHEMA_CONNECTION wins; the local default applies only when both variables are
        // unset.
        optionsBuilder.UseNpgsql(Environment.GetEnvironmentVariable("SOLDAFEN_SCHEMA_CONNECTION")
            ?? Environment.GetEnvironmentVariable("ConnectionStrings__SoldaFen")
            ?? "Host=localhost;Port=5432;Database=soldafen;Username=postgres;Password=postgres");
        // The context is built from these options alone, without the application's own service
        // setup.
        return new SoldaFenDbContext(optionsBuilder.Options);
    }
}
