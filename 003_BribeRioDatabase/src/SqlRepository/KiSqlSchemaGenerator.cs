using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Erzeugt die read-only ki-Sicht auf eine Tabelle. Die Sicht enthält nur
/// erlaubte Spalten (keine gesperrten, sensiblen Spalten und nicht [firma_id]);
/// die Zeilen werden über [firma_id] auf den Mandanten aus dem
/// SESSION_CONTEXT gefiltert. Gesperrte Tabellen (Benutzer, Rollen, Rechte,
/// Auth, Secrets, …) erhalten keine Sicht.
/// </summary>
public static class KiSqlSchemaGenerator
{
    public const string TenantSpalte = "firma_id";

    // Gesperrte Tabellen und Spalten, fail-closed.
    static readonly Regex GesperrteTabellen = new(
        @"benutzer|(^|[_])users?($|[_])|session|(^|[_])rollen?($|[_])|(^|[_])roles?($|[_])|firmarole|(^|[_])rechte?($|[_])|berechtigung|lizenz|token|secret|passw|auth|einladung|invite|[_]konten($|[_])|migration|schemaversion|^forderungsanalyse_extrakte$|^forderung_vermerke$|^ebay_datensaetze$|^ebay_aktionen$|^ebay_angebote_protokoll$|^ebay_angebote$|^ebay_werkzeug_einstellungen$|^ebay_hersteller$|^ebay_kategorie_gedaechtnis$|^ebay_editor_sperren$|^ebay_angebotsvorlagen$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    static readonly Regex GesperrteSpalten = new(
        @"passw|token|secret|api_?key|credential|private_?key|client_?secret",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool IstTabelleErlaubt(string tabellenName) =>
        !string.IsNullOrWhiteSpace(tabellenName) && !GesperrteTabellen.IsMatch(tabellenName);

    /// <summary>
    /// firma_id is left out of the column list but is still used in the view's WHERE clause.
    /// </summary>
    public static bool IstSpalteErlaubt(string spaltenName) =>
        !string.IsNullOrWhiteSpace(spaltenName)
        && !spaltenName.Equals(TenantSpalte, StringComparison.OrdinalIgnoreCase)
        && !GesperrteSpalten.IsMatch(spaltenName);

    public static string BaueViewSql(string tabelle, IReadOnlyList<string> spalten)
    {
        // The view name is lowercased, and "]" is doubled so the name stays inside its bracketed
        // identifier.
        string sicht = tabelle.ToLowerInvariant().Replace("]", "]]");
        string cols = string.Join(",\n    ", spalten.Select(s => $"[{s?.Replace("]", "]]")}]"));
        // Rows are filtered by the tenant the caller set in SESSION_CONTEXT. If no firma_id is
        // set, the comparison with NULL is never true, so the view returns no rows.
        return $"CREATE OR ALTER VIEW ki.[{sicht}] AS\nSELECT\n    {cols}\nFROM dbo.[{tabelle.Replace("]", "]]")}]\nWHERE [firma_id] = CAST(SESSION_CONTEXT(N'firma_id') AS INT);";
    }

    /// <summary>
    /// Ein Lauf mit bestehender DB-Verbindung. Liest Tabellen+Spalten,
    /// erzeugt eine Sicht je Tabelle mit firma_id, verweigert
    /// Benutzer/Auth/Secret hart. Liefert die Anzahl erzeugter Sichten.
    /// </summary>
    public static async Task<int> SynchronisiereAsync(
        Func<SqlConnection> connectionFactory, CancellationToken ct = default)
    {
        await using var con = connectionFactory();
        await con.OpenAsync(ct);

        var tabellen = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = con.CreateCommand())
        {
            // EXISTS limits this to dbo tables that have firma_id, so the view's WHERE clause
            // always resolves. ORDER BY keeps view columns in table order.
            cmd.CommandText = @"
SELECT t.TABLE_NAME, c.COLUMN_NAME
FROM INFORMATION_SCHEMA.TABLES t
JOIN INFORMATION_SCHEMA.COLUMNS c ON c.TABLE_SCHEMA = t.TABLE_SCHEMA AND c.TABLE_NAME = t.TABLE_NAME
WHERE t.TABLE_SCHEMA = 'dbo' AND t.TABLE_TYPE = 'BASE TABLE'
  AND EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS f
              WHERE f.TABLE_SCHEMA = 'dbo' AND f.TABLE_NAME = t.TABLE_NAME AND f.COLUMN_NAME = 'firma_id')
ORDER BY t.TABLE_NAME, c.ORDINAL_POSITION";
            await using var rd = await cmd.ExecuteReaderAsync(ct);
            while (await rd.ReadAsync(ct))
            {
                string t = rd.GetString(0);
                if (!tabellen.TryGetValue(t, out var cols)) tabellen[t] = cols = new();
                cols.Add(rd.GetString(1));
            }
        }

        // Die Sichten liegen im Schema ki; CREATE SCHEMA muss allein im Batch stehen.
        using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = "IF SCHEMA_ID(N'ki') IS NULL EXEC(N'CREATE SCHEMA ki');";
            await cmd.ExecuteNonQueryAsync(ct);
        }

        int erzeugt = 0;
        foreach (var (tab, cols) in tabellen)
        {
            if (!IstTabelleErlaubt(tab)) continue;
            var sicheCols = cols.Where(IstSpalteErlaubt).ToList();
            // A view needs at least one column, so tables with no allowed columns get no view.
            if (sicheCols.Count == 0) continue;

            // Each view is created separately. If one fails, the rest are not created, and views
            // created before it stay.
            using var cmd = con.CreateCommand();
            cmd.CommandText = BaueViewSql(tab, sicheCols);
            await cmd.ExecuteNonQueryAsync(ct);
            erzeugt++;
        }
        return erzeugt;
    }
}
