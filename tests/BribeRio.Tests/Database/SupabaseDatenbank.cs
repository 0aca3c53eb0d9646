/*
 * Creates a uniquely named PostgreSQL database from the connection string in BRIBERIO_PG and runs
 * the schema script, found by walking up from the test output directory. It then overwrites
 * BRIBERIO_PG in this process, so later connections reach the new database. Dispose restores the
 * original string, clears the Npgsql pools and force-drops the database. SupabaseSammlung makes it
 * an xUnit collection fixture, so the test classes in that collection share one instance.
 */
using BribeRio.Database;
using Npgsql;
using Xunit;

namespace BribeRio.Tests.Database;

/// <summary>
/// Creates a fresh database next to the one BRIBERIO_PG names, applies 003's supabase/schema.sql once and points the
/// Supabase stand-in at it; drops it at the end.
/// </summary>
public sealed class SupabaseDatenbank : IDisposable
{
    private const string Variable = "BRIBERIO_PG";
    private readonly string _basis;
    private readonly string _name;

    public SupabaseDatenbank()
    {
        // Fails before anything is created when the variable is unset.
        _basis = Environment.GetEnvironmentVariable(Variable)
            ?? throw new InvalidOperationException($"{Variable} must hold the Npgsql connection string of the local PostgreSQL (see .ci/run).");
        var ziel = new NpgsqlConnectionStringBuilder(_basis);
        // The N format gives 32 hex digits without hyphens, so each fixture instance gets its own
        // database name.
        _name = $"briberio_test_{Guid.NewGuid():N}";
        Ausfuehren(_basis, $"CREATE DATABASE \"{_name}\"");
        ziel.Database = _name;
        try
        {
            // The whole script file is sent as the text of one command.
            Ausfuehren(ziel.ConnectionString, File.ReadAllText(SchemaDatei()));
        }
        catch
        {
            // Drops the half-built database. BRIBERIO_PG still holds _basis here, so restoring it
            // changes nothing.
            Dispose();
            throw;
        }
        // The variable is redirected only after the schema has loaded, so a failed setup never
        // leaves it pointing at a broken database.
        Environment.SetEnvironmentVariable(Variable, ziel.ConnectionString);
    }

    /// <summary>Signs a new user in; with no membership and no invitation it gets its own company.</summary>
    public static async Task<DatabaseSupabase> AnmeldenAsync(string? email = null)
    {
        var db = new DatabaseSupabase("http://localhost:54321", "anon");
        // Without an argument a fresh address is used, so each call signs in a user that no
        // earlier test has touched.
        await db.SignInAsync(email ?? NeueEmail(), "passwort");
        return db;
    }

    public static string NeueEmail() => $"{Guid.NewGuid():N}@test.invalid";

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Variable, _basis);
        // Otherwise idle pooled connections to the test database would keep sessions open while it
        // is dropped.
        NpgsqlConnection.ClearAllPools();
        Ausfuehren(_basis, $"DROP DATABASE IF EXISTS \"{_name}\" WITH (FORCE)");
    }

    /// <summary>
    /// Opens its own connection for each call and runs one non-query. The connection and command
    /// are disposed when the method returns.
    /// </summary>
    internal static void Ausfuehren(string verbindung, string sql)
    {
        using var con = new NpgsqlConnection(verbindung);
        con.Open();
        using var cmd = new NpgsqlCommand(sql, con);
        cmd.ExecuteNonQuery();
    }

    private static string SchemaDatei()
    {
        // Checks the output directory first, then each parent up to the root; the first match
        // wins.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var pfad = Path.Combine(dir.FullName, "003_BribeRioDatabase", "supabase", "schema.sql");
            if (File.Exists(pfad)) return pfad;
        }
        throw new FileNotFoundException("003_BribeRioDatabase/supabase/schema.sql not found above the test directory.");
    }
}

[CollectionDefinition(Name)]
public sealed class SupabaseSammlung : ICollectionFixture<SupabaseDatenbank>
{
    public const string Name = "Supabase";
}
