/*
 * Brings the database schema up to date and runs embedded SQL scripts. RunAsync opens one
 * connection, creates the two tracking tables if missing, reads the stored version, calls the
 * caller's ensureSchema only when that version is absent or lower, records the new version, and
 * then runs every manifest script whose name is not yet in the history. FuehreSkriptAusAsync runs
 * one named script from this assembly whether or not it has run before. Both paths go through
 * FuehreAusAsync, which splits a script into batches, collects server messages and upserts the
 * history row.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace BribeRio.Database
{
    /// <summary>
    /// Hält das Schema der Anwendungsdatenbank auf Stand: dbo.__SchemaVersion (Zeile Id = 1) trägt
    /// die Schemaversion, dbo.__SqlMigrationsHistory jedes gelaufene Skript. Skripte sind die
    /// eingebetteten *.sql-Ressourcen der übergebenen Assemblies (das Manifest), in der Reihenfolge
    /// ihrer Nummer; ein Skript wird an Zeilen aus "GO" in Batches geteilt.
    /// </summary>
    public static class SqlMigrationRunner
    {
        /// <summary>
        /// Each CREATE is guarded by OBJECT_ID, so this runs on every call. Both entry points run
        /// it first, so the SELECT and upsert statements that follow never meet a missing table.
        /// </summary>
        private const string TabellenSql = @"
IF OBJECT_ID(N'dbo.__SchemaVersion', N'U') IS NULL
    CREATE TABLE dbo.[__SchemaVersion] ([Id] INT NOT NULL PRIMARY KEY, [SchemaVersion] INT NOT NULL);
IF OBJECT_ID(N'dbo.__SqlMigrationsHistory', N'U') IS NULL
    CREATE TABLE dbo.[__SqlMigrationsHistory] ([MigrationName] NVARCHAR(260) NOT NULL PRIMARY KEY,
        [AppliedOn] DATETIME2 NOT NULL, [DurationMs] INT NOT NULL);";

        /// <summary>
        /// Ruft ensureSchema auf, wenn die gespeicherte Schemaversion fehlt oder kleiner als
        /// appSchemaVersion ist, und vermerkt danach die neue Version. Anschließend laufen die
        /// Skripte des Manifests, die noch nicht in der Historie stehen.
        /// </summary>
        public static async Task RunAsync(string connectionString, int appSchemaVersion, Func<Task> ensureSchema, Assembly[] assemblies)
        {
            ArgumentNullException.ThrowIfNull(ensureSchema);
            await using var con = new SqlConnection(connectionString);
            await con.OpenAsync();

            await using (var cmd = new SqlCommand(TabellenSql, con))
                await cmd.ExecuteNonQueryAsync();

            int? version;
            await using (var cmd = new SqlCommand("SELECT [SchemaVersion] FROM dbo.[__SchemaVersion] WHERE [Id] = 1;", con))
            {
                var wert = await cmd.ExecuteScalarAsync();
                // ExecuteScalar gives null when there is no row with Id = 1, as on a fresh
                // database, and DBNull when the column holds NULL. Both cases count as no version,
                // so ensureSchema runs.
                version = wert is null || wert == DBNull.Value ? null : Convert.ToInt32(wert);
            }

            // Example: stored 5 and app 6 runs ensureSchema and stores 6. Stored 7 and app 6 skips
            // it, so the stored version is never lowered.
            if (version is null || version < appSchemaVersion)
            {
                // The version is written only after ensureSchema finishes. If ensureSchema throws,
                // the old version stays and the next start tries again.
                await ensureSchema();
                // Update-then-insert keeps exactly one version row with Id = 1, whether or not it
                // existed before.
                await using var cmd = new SqlCommand(@"
UPDATE dbo.[__SchemaVersion] SET [SchemaVersion] = @v WHERE [Id] = 1;
IF @@ROWCOUNT = 0 INSERT INTO dbo.[__SchemaVersion] ([Id], [SchemaVersion]) VALUES (1, @v);", con);
                cmd.Parameters.AddWithValue("@v", appSchemaVersion);
                await cmd.ExecuteNonQueryAsync();
            }

            // Names are compared ignoring case, the same rule FuehreSkriptAusAsync uses to find a
            // script by name.
            var gelaufen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using (var cmd = new SqlCommand("SELECT [MigrationName] FROM dbo.[__SqlMigrationsHistory];", con))
            await using (var r = await cmd.ExecuteReaderAsync())
                while (await r.ReadAsync())
                    gelaufen.Add(r.GetString(0));

            // Null assemblies count as none, so only the schema step runs. Scripts run one after
            // another with a 30-second batch timeout. A failing script throws and stops the rest,
            // and because its history row is written only on success, it is tried again next time.
            foreach (var skript in Manifest(assemblies ?? Array.Empty<Assembly>()))
            {
                if (!gelaufen.Contains(skript.Name))
                    await FuehreAusAsync(con, skript, 30, CancellationToken.None);
            }
        }

        /// <summary>
        /// Führt ein Skript des Manifests (Dateiname, z. B. "335_....sql") aus, auch wenn es schon
        /// gelaufen ist, und vermerkt es in der Historie. Liefert die Ausgaben (PRINT) der Batches.
        /// </summary>
        public static async Task<IReadOnlyList<string>> FuehreSkriptAusAsync(string connectionString, string skriptName, int timeoutSekunden, CancellationToken ct)
        {
            // Only this assembly's resources are searched, matched by file name ignoring case. An
            // unknown name throws before any connection is opened.
            var skript = Manifest(new[] { typeof(SqlMigrationRunner).Assembly })
                .FirstOrDefault(s => string.Equals(s.Name, skriptName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Migration '{skriptName}' ist nicht im Manifest.");

            await using var con = new SqlConnection(connectionString);
            await con.OpenAsync(ct);
            // Creates the tracking tables if needed, so the history upsert at the end of
            // FuehreAusAsync works even on a database RunAsync has never touched.
            await using (var cmd = new SqlCommand(TabellenSql, con))
                await cmd.ExecuteNonQueryAsync(ct);
            return await FuehreAusAsync(con, skript, timeoutSekunden, ct);
        }

        /// <summary>
        /// Name is the file name used as the history key. Ressource is the full manifest name used
        /// to open the stream. Manifest sorts by the leading digits read as a number, so 9_a.sql
        /// runs before 10_b.sql. Names without leading digits sort last, and ties are ordered by
        /// name.
        /// </summary>
        private sealed record Skript(string Name, Assembly Assembly, string Ressource);

        /// <summary>Die eingebetteten *.sql-Dateien, nach führender Nummer und dann nach Name geordnet.</summary>
        private static List<Skript> Manifest(IEnumerable<Assembly> assemblies)
            => assemblies.Distinct()
                .SelectMany(a => a.GetManifestResourceNames()
                    .Where(n => n.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                    .Select(n => new Skript(DateiName(n), a, n)))
                .OrderBy(s => Regex.Match(s.Name, @"^\d+") is { Success: true } m ? long.Parse(m.Value) : long.MaxValue)
                .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

        /// <summary>"BribeRio.Database.Migrations.326_X.sql" ergibt "326_X.sql".</summary>
        private static string DateiName(string ressource)
        {
            // Removes the ".sql" suffix, whose presence Manifest's filter guarantees, and keeps
            // only the part after the last remaining dot. Example:
            // "BribeRio.Database.Migrations.326_X.sql" becomes "326_X" and then "326_X.sql".
            var ohneEndung = ressource[..^4];
            var punkt = ohneEndung.LastIndexOf('.');
            return (punkt < 0 ? ohneEndung : ohneEndung[(punkt + 1)..]) + ".sql";
        }

        private static async Task<IReadOnlyList<string>> FuehreAusAsync(SqlConnection con, Skript skript, int timeoutSekunden, CancellationToken ct)
        {
            string text;
            // The resource name came from GetManifestResourceNames of the same assembly, hence the
            // null-forgiving operator.
            await using (var stream = skript.Assembly.GetManifestResourceStream(skript.Ressource)!)
            using (var reader = new StreamReader(stream))
                text = await reader.ReadToEndAsync(ct);

            var meldungen = new List<string>();
            // Collects the PRINT and info messages from every batch. The handler is removed in
            // finally, so it does not stay attached to a connection that RunAsync reuses for the
            // next script.
            void Mitschreiben(object? _, SqlInfoMessageEventArgs e) => meldungen.Add(e.Message);
            con.InfoMessage += Mitschreiben;
            // The measured time covers only the batches, not the history write.
            var uhr = Stopwatch.StartNew();
            try
            {
                // Splits at lines that contain nothing but GO, optionally followed by a semicolon,
                // in any case. A GO inside a longer line does not split. Empty pieces, such as the
                // text after a final GO, are skipped below.
                foreach (var batch in Regex.Split(text, @"^\s*GO\s*;?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(batch)) continue;
                    await using var cmd = new SqlCommand(batch, con) { CommandTimeout = timeoutSekunden };
                    await cmd.ExecuteNonQueryAsync(ct);
                }
            }
            finally
            {
                con.InfoMessage -= Mitschreiben;
            }

            // The upsert lets a repeat run through FuehreSkriptAusAsync refresh AppliedOn and
            // DurationMs instead of failing on the primary key.
            await using (var cmd = new SqlCommand(@"
UPDATE dbo.[__SqlMigrationsHistory] SET [AppliedOn] = SYSUTCDATETIME(), [DurationMs] = @ms WHERE [MigrationName] = @name;
IF @@ROWCOUNT = 0 INSERT INTO dbo.[__SqlMigrationsHistory] ([MigrationName], [AppliedOn], [DurationMs]) VALUES (@name, SYSUTCDATETIME(), @ms);", con))
            {
                cmd.Parameters.AddWithValue("@name", skript.Name);
                // Clamps the elapsed milliseconds to int.MaxValue because DurationMs is an INT
                // column.
                cmd.Parameters.AddWithValue("@ms", (int)Math.Min(int.MaxValue, uhr.ElapsedMilliseconds));
                await cmd.ExecuteNonQueryAsync(ct);
            }
            return meldungen;
        }
    }
}
