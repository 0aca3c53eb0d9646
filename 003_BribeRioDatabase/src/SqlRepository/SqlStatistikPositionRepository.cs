/*
 * Keeps the per-document statistic rows in dbo.statistik_position on SQL Server in step with a
 * document's lines, and answers count and existence questions about them. Each public method takes
 * a fresh connection from the injected factory, opens it and disposes it before returning, so no
 * connection or state is shared between calls. ReplaceForDokumentAsync is the write path: inside
 * one transaction it deletes a firm/document pair's rows, then runs InsertSql once per line.
 * BuildInsertParameters declares the typed parameters once, and SetInsertParameters overwrites
 * their values for each line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Statistik;

namespace BribeRio.Database.SqlRepository;

public sealed class SqlStatistikPositionRepository : IStatistikPositionRepository
{
    /// <summary>
    /// Every method disposes the connection it gets through `await using`, so the factory has to
    /// hand out a new, unopened connection on each call; a shared instance would already be
    /// disposed after the first call.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;

    public SqlStatistikPositionRepository(Func<SqlConnection> connectionFactory)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
    }

    /// <summary>
    /// Replaces all rows of one document. The delete filters on firmaId and dokumentId, but each
    /// inserted row takes its key columns from that line's own FirmaId and DokumentId.
    /// </summary>
    public async Task ReplaceForDokumentAsync(
        int firmaId,
        int dokumentId,
        IReadOnlyList<StatistikPositionZeile> zeilen,
        CancellationToken ct = default)
    {
        // A null list counts as empty, so the call then just deletes the document's rows and
        // inserts none.
        zeilen ??= Array.Empty<StatistikPositionZeile>();

        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        // The delete and all inserts commit together. If any insert throws, the rollback keeps the
        // document's previous rows, so it never ends up half replaced.
        using var tx = con.BeginTransaction();
        try
        {
            using (var del = con.CreateCommand())
            {
                // SqlClient throws InvalidOperationException when a command runs on a connection
                // with a pending local transaction but no Transaction set, so both commands attach
                // tx.
                del.Transaction = tx;
                del.CommandText = "DELETE FROM dbo.statistik_position WHERE firma_id = @fid AND dokument_id = @did;";
                del.Parameters.AddWithValue("@fid", firmaId);
                del.Parameters.AddWithValue("@did", dokumentId);
                await del.ExecuteNonQueryAsync(ct);
            }

            if (zeilen.Count > 0)
            {
                using var ins = con.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = InsertSql;
                // The parameters are created once with fixed types and reused for every line; only
                // their values change in the loop.
                BuildInsertParameters(ins);

                foreach (var z in zeilen)
                {
                    SetInsertParameters(ins, z);
                    // One round trip per line: a document with 3 lines costs 1 delete plus 3
                    // insert executions in the same transaction.
                    await ins.ExecuteNonQueryAsync(ct);
                }
            }

            tx.Commit();
        }
        catch
        {
            // A failing rollback, for example on a broken connection, is swallowed so that `throw`
            // passes on the original exception with its stack trace.
            try { tx.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Runs outside any transaction and returns the number of deleted rows, which is 0 when the
    /// document has none.
    /// </summary>
    public async Task<int> DeleteForDokumentAsync(int firmaId, int dokumentId, CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM dbo.statistik_position WHERE firma_id = @fid AND dokument_id = @did;";
        cmd.Parameters.AddWithValue("@fid", firmaId);
        cmd.Parameters.AddWithValue("@did", dokumentId);

        return await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<int> CountAsync(int firmaId, CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM dbo.statistik_position WHERE firma_id = @fid;";
        cmd.Parameters.AddWithValue("@fid", firmaId);

        var o = await cmd.ExecuteScalarAsync(ct);
        // SQL Server returns COUNT(*) as int, so the first branch normally applies. Another
        // numeric type goes through Convert, and a null result gives 0.
        return o is int i ? i : Convert.ToInt32(o ?? 0);
    }

    public async Task<bool> ExistsForDokumentAsync(int firmaId, int dokumentId, CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        using var cmd = con.CreateCommand();
        // The query yields a single 1 when at least one row matches and no row otherwise, in which
        // case ExecuteScalarAsync returns null.
        cmd.CommandText = "SELECT TOP 1 1 FROM dbo.statistik_position WHERE firma_id = @fid AND dokument_id = @did;";
        cmd.Parameters.AddWithValue("@fid", firmaId);
        cmd.Parameters.AddWithValue("@did", dokumentId);

        var o = await cmd.ExecuteScalarAsync(ct);
        return o is not null && o != DBNull.Value;
    }

    /// <summary>
    /// Values bind by parameter name, so each name here must match one declared in
    /// BuildInsertParameters.
    /// </summary>
    private const string InsertSql = @"
INSERT INTO dbo.statistik_position
    (firma_id, dokument_id, dokument_nr, dokument_art, dokument_status,
     rechnungsdatum, leistungsdatum, kunde_id, erstellt_von_benutzer_id, vorzeichen,
     position_index, produkt_id, artikelnr_snapshot, bezeichnung_snapshot,
     kategorie_snapshot, einheit, menge, einzelpreis_netto, einzelpreis_brutto,
     rabatt_prozent, ust_prozent, zeile_netto, zeile_brutto,
     ek_netto_snapshot, zeile_ek, quelle)
VALUES
    (@firma_id, @dokument_id, @dokument_nr, @dokument_art, @dokument_status,
     @rechnungsdatum, @leistungsdatum, @kunde_id, @erstellt_von_benutzer_id, @vorzeichen,
     @position_index, @produkt_id, @artikelnr_snapshot, @bezeichnung_snapshot,
     @kategorie_snapshot, @einheit, @menge, @einzelpreis_netto, @einzelpreis_brutto,
     @rabatt_prozent, @ust_prozent, @zeile_netto, @zeile_brutto,
     @ek_netto_snapshot, @zeile_ek, @quelle);";

    private static void BuildInsertParameters(SqlCommand cmd)
    {
        cmd.Parameters.Add("@firma_id", SqlDbType.Int);
        cmd.Parameters.Add("@dokument_id", SqlDbType.Int);
        cmd.Parameters.Add("@dokument_nr", SqlDbType.Int);
        cmd.Parameters.Add("@dokument_art", SqlDbType.NVarChar, 50);
        cmd.Parameters.Add("@dokument_status", SqlDbType.NVarChar, 50);
        cmd.Parameters.Add("@rechnungsdatum", SqlDbType.Date);
        cmd.Parameters.Add("@leistungsdatum", SqlDbType.Date);
        cmd.Parameters.Add("@kunde_id", SqlDbType.Int);
        cmd.Parameters.Add("@erstellt_von_benutzer_id", SqlDbType.UniqueIdentifier);
        cmd.Parameters.Add("@vorzeichen", SqlDbType.SmallInt);
        cmd.Parameters.Add("@position_index", SqlDbType.Int);
        cmd.Parameters.Add("@produkt_id", SqlDbType.Int);
        cmd.Parameters.Add("@artikelnr_snapshot", SqlDbType.NVarChar, 200);
        cmd.Parameters.Add("@bezeichnung_snapshot", SqlDbType.NVarChar, 500);
        cmd.Parameters.Add("@kategorie_snapshot", SqlDbType.NVarChar, 200);
        cmd.Parameters.Add("@einheit", SqlDbType.NVarChar, 50);
        cmd.Parameters.Add("@menge", SqlDbType.Decimal);
        cmd.Parameters.Add("@einzelpreis_netto", SqlDbType.Decimal);
        cmd.Parameters.Add("@einzelpreis_brutto", SqlDbType.Decimal);
        cmd.Parameters.Add("@rabatt_prozent", SqlDbType.Decimal);
        cmd.Parameters.Add("@ust_prozent", SqlDbType.Decimal);
        cmd.Parameters.Add("@zeile_netto", SqlDbType.Decimal);
        cmd.Parameters.Add("@zeile_brutto", SqlDbType.Decimal);
        cmd.Parameters.Add("@ek_netto_snapshot", SqlDbType.Decimal);
        cmd.Parameters.Add("@zeile_ek", SqlDbType.Decimal);
        cmd.Parameters.Add("@quelle", SqlDbType.NVarChar, 50);
    }

    /// <summary>
    /// Null text fields are stored as empty strings rather than NULL, except Einheit, which falls
    /// back to "Stck.", and Quelle, which falls back to "Manuell". Nullable ids and purchase values
    /// become DBNull.
    /// </summary>
    private static void SetInsertParameters(SqlCommand cmd, StatistikPositionZeile z)
    {
        cmd.Parameters["@firma_id"].Value = z.FirmaId;
        cmd.Parameters["@dokument_id"].Value = z.DokumentId;
        cmd.Parameters["@dokument_nr"].Value = z.DokumentNr;
        cmd.Parameters["@dokument_art"].Value = z.DokumentArt ?? "";
        cmd.Parameters["@dokument_status"].Value = z.DokumentStatus ?? "";
        // Only the date part is stored, matching the Date parameter type, so a time of day is
        // dropped.
        cmd.Parameters["@rechnungsdatum"].Value = z.Rechnungsdatum.Date;
        // A null Leistungsdatum yields DBNull; otherwise its date part is stored.
        cmd.Parameters["@leistungsdatum"].Value = z.Leistungsdatum?.Date is { } ld ? ld : DBNull.Value;
        cmd.Parameters["@kunde_id"].Value = z.KundeId ?? (object)DBNull.Value;
        cmd.Parameters["@erstellt_von_benutzer_id"].Value = z.ErstelltVonBenutzerId ?? (object)DBNull.Value;
        // The cast matches the SmallInt parameter type.
        cmd.Parameters["@vorzeichen"].Value = (short)z.Vorzeichen;

        cmd.Parameters["@position_index"].Value = z.PositionIndex;
        cmd.Parameters["@produkt_id"].Value = z.ProduktId ?? (object)DBNull.Value;
        cmd.Parameters["@artikelnr_snapshot"].Value = z.ArtikelNrSnapshot ?? "";
        cmd.Parameters["@bezeichnung_snapshot"].Value = z.BezeichnungSnapshot ?? "";
        cmd.Parameters["@kategorie_snapshot"].Value = z.KategorieSnapshot ?? "";
        cmd.Parameters["@einheit"].Value = z.Einheit ?? "Stck.";
        cmd.Parameters["@menge"].Value = z.Menge;
        cmd.Parameters["@einzelpreis_netto"].Value = z.EinzelpreisNetto;
        cmd.Parameters["@einzelpreis_brutto"].Value = z.EinzelpreisBrutto;
        cmd.Parameters["@rabatt_prozent"].Value = z.RabattProzent;
        cmd.Parameters["@ust_prozent"].Value = z.UstProzent;
        cmd.Parameters["@zeile_netto"].Value = z.ZeileNetto;
        cmd.Parameters["@zeile_brutto"].Value = z.ZeileBrutto;
        cmd.Parameters["@ek_netto_snapshot"].Value = z.EkNettoSnapshot ?? (object)DBNull.Value;
        cmd.Parameters["@zeile_ek"].Value = z.ZeileEk ?? (object)DBNull.Value;
        cmd.Parameters["@quelle"].Value = z.Quelle ?? "Manuell";
    }
}
