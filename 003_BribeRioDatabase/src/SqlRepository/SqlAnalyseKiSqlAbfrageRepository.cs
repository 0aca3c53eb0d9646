/*
 * Runs an already prepared SQL query for one firm on its own connection and returns the result as
 * column names and null-mapped row values, plus run metadata. AbfragenAsync opens a connection,
 * pins the firm id into the session context, tries to switch to a restricted database user, and
 * then reads at most HartesMaxZeilen rows. SchemaAsync reads the views and columns of the ki
 * schema from the system catalog and groups the columns by view. Both methods take a fresh
 * connection from the injected factory and dispose of it when they return.
 */
using System.Data;
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using BribeRio.Database.Analyse.Ki;

namespace BribeRio.Database.SqlRepository;

/// <summary>Führt die vorab validierte Abfrage auf einer EIGENEN SqlConnection aus. Vor der Abfrage
/// wird der Session-Kontext (<c>firma_id</c>, schreibgeschützt) gesetzt und, falls möglich, auf den
/// eingeschränkten Leser-User gewechselt. null-sichere Reihen-Projektion, hartes Zeilenlimit.
/// </summary>
public sealed class SqlAnalyseKiSqlAbfrageRepository : IAnalyseKiSqlAbfrageRepository
{
    public const int HartesMaxZeilen = 5000;
    private const string ReaderUser = "BribeRioAiReader";
    private readonly Func<SqlConnection> _connectionFactory;

    public SqlAnalyseKiSqlAbfrageRepository(Func<SqlConnection> connectionFactory)
        => _connectionFactory = connectionFactory;

    public async Task<AnalyseKiSqlErgebnis> AbfragenAsync(string finalesSql, string filterBeschreibung,
        int firmaId, CancellationToken ct = default)
    {
        // A firm id of zero or below is rejected before any connection is opened, so no query runs
        // without a firm in the session context.
        if (firmaId <= 0)
            throw new InvalidOperationException("Keine aktive Firma - Abfrage abgelehnt.");

        // The stopwatch starts before connecting, so DauerMs covers opening the connection,
        // setting the context and switching the user as well as reading rows.
        var uhr = Stopwatch.StartNew();
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);

        using (var kontext = con.CreateCommand())
        {
            // With @read_only=1 the firma_id key cannot be set again on this session, so the query
            // text that follows cannot replace the firm it runs under.
            kontext.CommandText =
                "EXEC sp_set_session_context @key=N'firma_id', @value=@firma_id, @read_only=1;";
            kontext.Parameters.AddWithValue("@firma_id", firmaId);
            await kontext.ExecuteNonQueryAsync(ct);
        }

        // Wechsel auf den Leser-User: schlägt er fehl (z.B. User nicht angelegt), läuft die
        // Abfrage mit der bestehenden Verbindung weiter.
        var reader = true;
        // Only a SqlException is caught here; other exceptions, such as cancellation, propagate. A
        // caught failure is reported to the caller as ReaderVerbindung = false.
        try
        {
            using (var kontext = con.CreateCommand())
            {
                kontext.CommandText = "EXECUTE AS USER = N'BribeRioAiReader';";
                await kontext.ExecuteNonQueryAsync(ct);
            }
        }
        catch (SqlException)
        {
            reader = false;
        }

        using var cmd = con.CreateCommand();
        cmd.CommandText = finalesSql;
        cmd.CommandTimeout = 15; // kurzes Timeout (15 s)
        var spalten = new List<string>();
        var zeilen = new List<IReadOnlyList<object?>>();
        var abgeschnitten = false;
        await using (var rd = await cmd.ExecuteReaderAsync(ct))
        {
            // Column names are read once from the reader metadata, so a result with no rows still
            // yields its headers.
            for (int i = 0; i < rd.FieldCount; i++) spalten.Add(rd.GetName(i));
            while (await rd.ReadAsync(ct))
            {
                // The limit is checked before a row is stored. With 5001 rows, 5000 are kept and
                // reading the 5001st sets Abgeschnitten. With exactly 5000 rows, the loop ends
                // normally and the flag stays false.
                if (zeilen.Count >= HartesMaxZeilen) { abgeschnitten = true; break; }
                var wert = new object?[rd.FieldCount];
                // A database NULL becomes a C# null rather than DBNull.Value, so consumers can
                // test values with plain null checks.
                for (int i = 0; i < rd.FieldCount; i++)
                    wert[i] = rd.IsDBNull(i) ? null : rd.GetValue(i);
                zeilen.Add(wert);
            }
        }

        uhr.Stop();
        return new AnalyseKiSqlErgebnis
        {
            Tabelle = new AnalyseKiTabelle
            {
                Quelle = "sql_abfrage",
                Spalten = spalten,
                Zeilen = zeilen,
                Stand = DateTime.Now,
                FilterBeschreibung = filterBeschreibung
            },
            ReaderVerbindung = reader,
            Abgeschnitten = abgeschnitten,
            FirmaId = firmaId,
            DauerMs = uhr.ElapsedMilliseconds
        };
    }

    /// <summary>Schema der <c>[ki].*</c>-Sichten für den Prompt, aus den Systemkatalogen gelesen.</summary>
    public async Task<IReadOnlyList<AnalyseKiSqlViewSchema>> SchemaAsync(CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT v.name, c.name, ty.name
FROM sys.views v
JOIN sys.schemas s ON s.schema_id = v.schema_id AND s.name = N'ki'
JOIN sys.columns c ON c.object_id = v.object_id
JOIN sys.types ty ON ty.user_type_id = c.user_type_id
ORDER BY v.name, c.column_id";
        // Columns are grouped by view name without regard to case. Ordering by column_id keeps
        // each list in the view's declared column order.
        var map = new Dictionary<string, List<AnalyseKiSqlSpalte>>(StringComparer.OrdinalIgnoreCase);
        await using (var rd = await cmd.ExecuteReaderAsync(ct))
        {
            while (await rd.ReadAsync(ct))
            {
                var sicht = rd.GetString(0);
                if (!map.TryGetValue(sicht, out var spalten))
                    map[sicht] = spalten = new List<AnalyseKiSqlSpalte>();
                spalten.Add(new AnalyseKiSqlSpalte { Name = rd.GetString(1), Typ = rd.GetString(2) });
            }
        }
        return map.Select(kv => new AnalyseKiSqlViewSchema { Name = kv.Key, Spalten = kv.Value }).ToList();
    }
}
