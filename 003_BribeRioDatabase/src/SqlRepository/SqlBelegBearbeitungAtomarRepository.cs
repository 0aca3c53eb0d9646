/*
 * Loads and saves one entry of the eingangbuch table together with its rows in
 * eingangbuch_EntryLines, each time inside a single serializable transaction. A read locks the
 * rows it returns and pairs the model with a version string, which is a SHA-256 hash over the raw
 * column values. A save re-reads the entry under lock and rejects a stale version. It then writes
 * or inserts the header, deletes lines that were dropped, and inserts or updates the rest. Finally
 * it reads again so the caller gets the new version. The connection and the company and user
 * context come from the injected book repository.
 */
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;

namespace BribeRio.Database.SqlRepository;

public sealed class SqlBelegBearbeitungAtomarRepository : IBelegBearbeitungAtomarRepository
{
    private SqlRechnungeingangsBuchRepository buchRepository; private readonly SqlAutoCommandBuilder builder;
    public SqlBelegBearbeitungAtomarRepository(SqlRechnungeingangsBuchRepository repo) { buchRepository = repo; builder = new SqlAutoCommandBuilder(); }

    public async Task<BelegBearbeitungsStand> LadenAsync(int belegId)
    {
        var ctx = buchRepository.BearbeitungsKontext(); using var con = buchRepository.BearbeitungsVerbindung(); await con.OpenAsync();
        // Lesen throws when no header exists for this company and id; the transaction is then
        // disposed without a commit.
        using var tx = con.BeginTransaction(IsolationLevel.Serializable); var stand = await Lesen(con, tx, ctx.firma_id, belegId);
        await tx.CommitAsync(); return stand;
    }

    /// <summary>
    /// erwarteteVersion must be the version from an earlier load when the entry already exists, and
    /// null when it is new.
    /// </summary>
    public async Task<BelegBearbeitungsStand> SpeichernAsync(BelegModel beleg, string erwarteteVersion)
    {
        ArgumentNullException.ThrowIfNull(beleg);
        var ctx = buchRepository.BearbeitungsKontext();
        // A company id of zero or below, or an entry whose FirmaId differs from the context, stops
        // the save before any database access.
        if (ctx.firma_id <= 0 || beleg.FirmaId != ctx.firma_id) throw new InvalidOperationException("Die Belegfirma hat sich geändert.");
        var kopie = beleg.DeepCopy();
        // Lines are copied through Kopiere so that each copy keeps the Id of its source line,
        // which decides below between insert and update.
        kopie.EntryLines = new ObservableCollection<BelegEntryLine>(beleg.EntryLines.Select(Kopiere));
        kopie.UserId = ctx.UserId;

        using var con = buchRepository.BearbeitungsVerbindung(); await con.OpenAsync();
        using var tx = con.BeginTransaction(IsolationLevel.Serializable);
        if (kopie.Id > 0)
        {
            var aktuell = await Lesen(con, tx, ctx.firma_id, kopie.Id);
            // An empty version is rejected as well. If a user loads version A and another user
            // saves first, the stored rows hash to B, so A differs from B and this throws.
            if (string.IsNullOrEmpty(erwarteteVersion) || aktuell.Version != erwarteteVersion)
                throw new InvalidOperationException("Der Beleg oder seine Positionen wurden inzwischen geändert. Bitte neu laden.");

            var bekannteIds = aktuell.Beleg.EntryLines.Select(l => l.Id).ToHashSet();
            var ids = kopie.EntryLines.Where(l => l.Id > 0).Select(l => l.Id).ToArray();
            // Each positive incoming id must occur only once and must belong to this entry. For
            // example, ids [5,5], or the id of another entry's line, throw before anything is
            // written.
            if (ids.Distinct().Count() != ids.Length || ids.Any(id => !bekannteIds.Contains(id))) throw new InvalidOperationException("Ungültige Positionszuordnung.");

            var kopf = await builder.BuildUpdateAsync<BelegModel>(con, "eingangbuch", "id", "firma_id", tx: tx);
            using var cmd = new SqlCommand(kopf.Sql, con, tx); kopf.FillParams(cmd, kopie, ctx, kopie.Id);
            // The update targets id and firma_id, so any affected-row count other than 1 aborts
            // the transaction.
            if (await cmd.ExecuteNonQueryAsync() != 1) throw new InvalidOperationException("Beleg wurde nicht gespeichert.");
            foreach (var entfernt in bekannteIds.Except(ids))
            {
                using var del = new SqlCommand("DELETE dbo.[eingangbuch_EntryLines] WHERE id=@id AND eingangbuch_id=@beleg", con, tx);
                del.Parameters.AddWithValue("@id", entfernt); del.Parameters.AddWithValue("@beleg", kopie.Id); await del.ExecuteNonQueryAsync();
            }
        }
        else
        {
            // A new entry must arrive with a null version and with only lines whose Id is 0.
            if (erwarteteVersion is not null || kopie.EntryLines.Any(l => l.Id != 0)) throw new InvalidOperationException("Ungültige Neuanlage.");
            NormalisiereDaten(kopie);
            var plan = await builder.BuildInsertAsync<BelegModel>(con, "eingangbuch", tx: tx);
            using var cmd = new SqlCommand(plan.Sql, con, tx); plan.FillParams(cmd, kopie, ctx);
            // The scalar result is taken as the new header id, which the lines below reference.
            kopie.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        foreach (var line in kopie.EntryLines)
        {
            // Each line is stamped with the header id and with the company and user from the
            // context before it is written.
            line.EingangbuchId = kopie.Id; line.FirmaId = ctx.firma_id; line.UserId = ctx.UserId;
            if (line.Id == 0)
            {
                var plan = await builder.BuildInsertAsync<BelegEntryLine>(con, "eingangbuch_EntryLines", tx: tx);
                using var cmd = new SqlCommand(plan.Sql, con, tx); plan.FillParams(cmd, line, ctx);
                line.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            }
            else
            {
                var plan = await builder.BuildUpdateAsync<BelegEntryLine>(con, "eingangbuch_EntryLines", "id", "firma_id", tx: tx);
                using var cmd = new SqlCommand(plan.Sql, con, tx); plan.FillParams(cmd, line, ctx, line.Id);
                if (await cmd.ExecuteNonQueryAsync() != 1) throw new InvalidOperationException("Position wurde nicht gespeichert.");
            }
        }
        // Reading again inside the same transaction returns the stored state and the version the
        // caller needs for the next save.
        var result = await Lesen(con, tx, ctx.firma_id, kopie.Id); await tx.CommitAsync(); return result;
    }

    private static async Task<BelegBearbeitungsStand> Lesen(SqlConnection con, SqlTransaction tx, int firma, int id)
    {
        var roh = new JArray();
        // UPDLOCK and HOLDLOCK keep the read rows locked until commit. ORDER BY l.id makes the
        // order of the hash input stable.
        using var cmd = new SqlCommand("SELECT * FROM dbo.eingangbuch WITH(UPDLOCK,HOLDLOCK) WHERE firma_id=@firma AND id=@id; SELECT l.* FROM dbo.[eingangbuch_EntryLines] l WITH(UPDLOCK,HOLDLOCK) WHERE l.eingangbuch_id=@id ORDER BY l.id", con, tx);
        cmd.Parameters.AddWithValue("@firma", firma); cmd.Parameters.AddWithValue("@id", id);
        using var r = await cmd.ExecuteReaderAsync(); if (!await r.ReadAsync()) throw new InvalidOperationException("Beleg ist nicht mehr vorhanden.");
        var head = SqlModelMapper.Map<BelegModel>(r); roh.Add(Roh(r)); await r.NextResultAsync();
        var lines = new JArray(); head.EntryLines = [];
        while (await r.ReadAsync()) { head.EntryLines.Add(SqlModelMapper.Map<BelegEntryLine>(r)); lines.Add(Roh(r)); }
        roh.Add(lines);
        // The version is the uppercase hex SHA-256 of the compact JSON [headerRow,[lineRows]]. Any
        // changed column, or any added or removed line, changes it.
        return new BelegBearbeitungsStand(head, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(roh.ToString(Newtonsoft.Json.Formatting.None)))));
    }
    /// <summary>
    /// Maps each column name to its value, with DBNull becoming JSON null, as input for the version
    /// hash.
    /// </summary>
    private static JObject Roh(SqlDataReader r) { var o = new JObject(); for (var i = 0; i < r.FieldCount; i++) o[r.GetName(i)] = r.IsDBNull(i) ? JValue.CreateNull() : JToken.FromObject(r.GetValue(i)); return o; }
    private static BelegEntryLine Kopiere(BelegEntryLine l) { var c = l.DeepCopy(); c.Id = l.Id; return c; }
    private static void NormalisiereDaten(BelegModel b)
    {
        // On insert, DateTime.MinValue dates become 1 January 1900, except Erstelltdatum, which
        // gets the current local time.
        var ersatz = new DateTime(1900, 1, 1);
        if (b.Lieferdatum == DateTime.MinValue) b.Lieferdatum = ersatz;
        if (b.Rechnungsdatum == DateTime.MinValue) b.Rechnungsdatum = ersatz;
        if (b.FaelligAm == DateTime.MinValue) b.FaelligAm = ersatz;
        if (b.Zahlungsdatum == DateTime.MinValue) b.Zahlungsdatum = ersatz;
        if (b.Erstelltdatum == DateTime.MinValue) b.Erstelltdatum = DateTime.Now;
    }
}
