/*
 * Creates a PostgreSQL database with a new random name on the server given by the SOLDAFEN_DB
 * variable and returns a connection string for it. Context opens a SoldaFenDbContext on such a
 * string.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using SoldaFen.Infrastructure.Persistence;

namespace SoldaFen.Tests;

/// <summary>
/// A fresh database on the PostgreSQL that SOLDAFEN_DB names (scripts/test.sh starts one).
/// </summary>
public static class TestDatabase
{
    public static string Create()
    {
        var server = Environment.GetEnvironmentVariable("SOLDAFEN_DB")
            ?? throw new InvalidOperationException("SOLDAFEN_DB must name a PostgreSQL server; run the tests through scripts/test.sh.");
        var name = "soldafen_test_" + Guid.NewGuid().ToString("N");
        using (var connection = new NpgsqlConnection(server))
        {
            connection.Open();
            // The name is quoted because it is built only from a fixed prefix and Guid hex digits.
            using var command = new NpgsqlCommand($"CREATE DATABASE \"{name}\"", connection);
            command.ExecuteNonQuery();
        }
        // Host and credentials come from the server string; only the database name is replaced.
        return new NpgsqlConnectionStringBuilder(server) { Database = name }.ConnectionString;
    }

    public static SoldaFenDbContext Context(string connection) =>
        new(new DbContextOptionsBuilder<SoldaFenDbContext>().UseNpgsql(connection).Options);
}
