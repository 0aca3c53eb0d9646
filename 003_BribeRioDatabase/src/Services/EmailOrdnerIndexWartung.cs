using System.Data;
using System.Diagnostics;
using Microsoft.Data.SqlClient;

namespace BribeRio.Database.Services;

/// <summary>
/// Zustand des Posteingang-Beschleunigungsindex: Tabelle, Index, Umfang und die Läufe der
/// Migrationen 326 und 335.
/// </summary>
/// <param name="Migration326">Zeitpunkt des Laufs der leichten Migration (lokal); null, wenn sie
/// auf diesem Schema noch nicht lief.</param>
/// <param name="Migration335">Zeitpunkt des Laufs der eskalierten Migration (lokal); null, wenn sie
/// auf diesem Schema noch nicht lief.</param>
public sealed record EmailOrdnerIndexStand(
    bool TabelleVorhanden,
    bool IndexVorhanden,
    long? Mails,
    long? Bytes,
    MigrationVermerk? Migration326,
    MigrationVermerk? Migration335);

/// <summary>Ergebnis eines (Nach-)Bauens.</summary>
/// <param name="Meldungen">Ausgaben der Batches während des Baus.</param>
public sealed record EmailOrdnerIndexErgebnis(
    bool IndexVorhanden,
    TimeSpan Dauer,
    IReadOnlyList<string> Meldungen,
    string? Fehler);

/// <summary>
/// Wartung des Posteingang-Beschleunigungsindex außerhalb der Programmstarts. Der Nachbau darf
/// längere Batches lang abwarten.
/// </summary>
public static class EmailOrdnerIndexWartung
{
    /// <summary>Name des Index aus Migration 326 und 335.</summary>
    public const string IndexName = "IX_EmailReceived_KontoOrdnerDatum";

    /// <summary>Datei der leichten Migration im Manifest.</summary>
    public const string Migration326 = "326_EmailReceivedKontoOrdnerDatum.sql";

    /// <summary>Datei des eskalierten Nachbaus im Manifest.</summary>
    public const string Migration335 = "335_EmailReceivedKontoOrdnerDatumNachholen.sql";

    /// <summary>Schemazustand und Index-Informationen; löst nichts aus.</summary>
    /// <exception cref="SqlException">DB nicht erreichbar.</exception>
    public static async Task<EmailOrdnerIndexStand> PruefenAsync(string connectionString, CancellationToken ct)
    {
        // Read-only. Nothing is created or rebuilt here, so this is safe to call for a status
        // display at any time.
        await using SqlConnection con = new(connectionString);
        await con.OpenAsync(ct).ConfigureAwait(false);

        await using SqlCommand cmd = con.CreateCommand();
        cmd.CommandTimeout = 30;
        cmd.CommandText = """
            DECLARE @t int = OBJECT_ID(N'dbo.EmailReceived', N'U');
            SELECT CAST(CASE WHEN @t IS NULL THEN 0 ELSE 1 END AS bit),
                   CAST(CASE WHEN EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = @t AND name = N'{0}') THEN 1 ELSE 0 END AS bit),
                   (SELECT SUM(CAST(p.rows AS bigint)) FROM sys.partitions p WHERE p.object_id = @t AND p.index_id IN (0, 1)),
                   (SELECT SUM(CAST(a.used_pages AS bigint)) * 8192 FROM sys.partitions p
                      JOIN sys.allocation_units a ON a.container_id = p.partition_id
                     WHERE p.object_id = @t);
            IF OBJECT_ID(N'dbo.__SqlMigrationsHistory', N'U') IS NOT NULL
                SELECT MigrationName, AppliedOn, DurationMs FROM dbo.__SqlMigrationsHistory
                 WHERE MigrationName IN (N'{1}', N'{2}');
            """.Replace("{0}", IndexName)
                .Replace("{1}", Migration326)
                .Replace("{2}", Migration335);

        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        await r.ReadAsync(ct).ConfigureAwait(false);
        bool tabelle = r.GetBoolean(0);
        bool index   = r.GetBoolean(1);
        long? mails  = r.IsDBNull(2) ? (long?)null : r.GetInt64(2);
        long? bytes  = r.IsDBNull(3) ? (long?)null : r.GetInt64(3);

        MigrationVermerk? m326 = null;
        MigrationVermerk? m335 = null;
        // The second result set exists only when the history table exists. Without it, both
        // migration entries stay null.
        if (await r.NextResultAsync(ct).ConfigureAwait(false))
        {
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                string name = r.GetString(0);
                // AppliedOn is read as UTC and turned into local time for display.
                DateTime utc = DateTime.SpecifyKind(r.GetDateTime(1), DateTimeKind.Utc);
                MigrationVermerk v = new(utc.ToLocalTime(), r.GetInt32(2));
                // The query returns only the two names, so any row that is not 326 must be 335.
                if (string.Equals(name, Migration326, StringComparison.OrdinalIgnoreCase))
                    m326 = v;
                else
                    m335 = v;
            }
        }

        return new EmailOrdnerIndexStand(tabelle, index, mails, bytes, m326, m335);
    }

    /// <summary>
    /// Posteingang-Beschleunigungsindex nachziehen. Fehler des Baus oder der anschließenden
    /// Prüfung stehen im Ergebnis; nur ein Abbruch über <paramref name="ct"/> wird weitergereicht.
    /// </summary>
    /// <exception cref="OperationCanceledException">Abbruch angefordert.</exception>
    public static async Task<EmailOrdnerIndexErgebnis> AnlegenAsync(string connectionString, CancellationToken ct)
    {
        Stopwatch uhr = Stopwatch.StartNew();
        IReadOnlyList<string> meldungen = Array.Empty<string>();
        string? fehler = null;
        try
        {
            // Only a cancellation through ct is passed on. Every other failure, including
            // timeouts, ends up as text in the result.
            meldungen = await SqlMigrationRunner.FuehreSkriptAusAsync(
                connectionString, Migration335, 1800, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            fehler = ex.Message;
        }
        // Stopped before the check, so Dauer covers only the build.
        uhr.Stop();

        // Nach dem Schritt gilt der Index, nicht der Zustand drumherum.
        bool da;
        // The check also runs after a failed build, so a partly applied script is still reported
        // truthfully. A build error takes precedence over a check error.
        try { da = (await PruefenAsync(connectionString, ct).ConfigureAwait(false)).IndexVorhanden; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { da = false; fehler ??= ex.Message; }

        // Batch output is trimmed, and empty lines are dropped.
        return new EmailOrdnerIndexErgebnis(da, uhr.Elapsed,
            meldungen.Select(m => m.Trim()).Where(m => m.Length > 0).ToList(), fehler);
    }
}
