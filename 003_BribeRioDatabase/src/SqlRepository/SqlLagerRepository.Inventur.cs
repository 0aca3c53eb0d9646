/*
 * Data access for inventory campaigns against SQL Server, scoped to the firm from GetCtx(). Each
 * method opens its own connection from _connectionFactory. The campaign methods run their bodies
 * through KampagnenTabellen. Reads of several ids are split into chunks of 1000, with InListe
 * adding one parameter per id, and the rows are sorted again in memory. Writes that must not
 * create duplicates check inside a transaction with UPDLOCK/HOLDLOCK. The campaign status changes
 * only if the stored status still matches the expected one.
 */
using Microsoft.Data.SqlClient;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Inventur-Kampagne und -Nachschauen (Partial).
/// </summary>
public sealed partial class SqlLagerRepository

{
    /// <summary>
    /// Compare-and-set on the campaign status: the row changes only if its id, firm and current
    /// status equal kampagneId, the context firm and erwartet. The method returns false when
    /// another caller changed the status first or the campaign is missing. Null arguments leave the
    /// stored completion fields and remark as they are through COALESCE, so this method cannot
    /// clear them.
    /// </summary>
    public Task<bool> UpdateInventurKampagneStatusAsync(int kampagneId, BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagneStatus erwartet, BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagneStatus neu, DateTime? abgeschlossenAm, Guid? abgeschlossenVon, string? abgeschlossenVonName, string? bemerkung) => KampagnenTabellen(async () =>
    {
        var ctx = GetCtx();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"
UPDATE dbo.[inventur_kampagnen]
SET status                 = @neu,
    abgeschlossen_am       = COALESCE(@am, abgeschlossen_am),
    abgeschlossen_von      = COALESCE(@von, abgeschlossen_von),
    abgeschlossen_von_name = COALESCE(@name, abgeschlossen_von_name),
    bemerkung              = COALESCE(@bemerkung, bemerkung)
WHERE id = @id AND firma_id = @firma AND status = @erwartet;";
        cmd.Parameters.Add(new SqlParameter("@neu", System.Data.SqlDbType.Int) { Value = (int)neu });
        cmd.Parameters.Add(new SqlParameter("@am", System.Data.SqlDbType.DateTime2) { Value = (object?)abgeschlossenAm ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@von", System.Data.SqlDbType.UniqueIdentifier) { Value = (object?)abgeschlossenVon ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@name", System.Data.SqlDbType.NVarChar, 200) { Value = (object?)abgeschlossenVonName ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@bemerkung", System.Data.SqlDbType.NVarChar, -1) { Value = (object?)bemerkung ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@id", System.Data.SqlDbType.Int) { Value = kampagneId });
        cmd.Parameters.Add(new SqlParameter("@firma", System.Data.SqlDbType.Int) { Value = ctx.firma_id });
        cmd.Parameters.Add(new SqlParameter("@erwartet", System.Data.SqlDbType.Int) { Value = (int)erwartet });
        // ExecuteNonQueryAsync returns the number of matched rows, so 0 means the expected status
        // no longer held.
        var geaendert = await cmd.ExecuteNonQueryAsync();
        return geaendert > 0;
    });

    // ------------------------------------------------------------------
    // Inventur-Kampagnen: Plaetze + Sitzungen
    // ------------------------------------------------------------------

    private static string InListe(Microsoft.Data.SqlClient.SqlCommand cmd, IReadOnlyList<int> werte, string praefix)
    {
        // Adds one Int parameter per value, named from the prefix and the index, and returns the
        // names joined for an IN list. For example, values [5, 9] with prefix "k" add @k0 and @k1
        // and return "@k0,@k1". The prefix must differ from the command's other parameter names.
        var names = new List<string>(werte.Count);
        for (var i = 0; i < werte.Count; i++)
        {
            var n = "@" + praefix + i;
            cmd.Parameters.Add(new SqlParameter(n, System.Data.SqlDbType.Int) { Value = werte[i] });
            names.Add(n);
        }
        return string.Join(",", names);
    }

    public Task<List<BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagnePlatz>> GetInventurKampagnePlaetzeAsync(IEnumerable<int> kampagneIds) => KampagnenTabellen(async () =>
    {
        // Duplicate ids are removed so no chunk repeats a parameter needlessly. A null argument is
        // treated as an empty list, and then the method returns without opening a connection.
        var ids = (kampagneIds?.Distinct().ToList()) ?? new List<int>();
        var rows = new List<BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagnePlatz>();
        if (ids.Count == 0) return rows;
        var ctx = GetCtx();

        await using var con = _connectionFactory();
        await con.OpenAsync();
        // Chunks of 1000 keep each command well below SQL Server's limit of 2100 parameters per
        // request. Each chunk gets a new command, so parameter names start again at @k0.
        foreach (var chunk in ids.Chunk(1000))
        {
            await using var cmd = con.CreateCommand();
            // InListe runs while the interpolated string is built, so its parameters are on cmd
            // before the query executes.
            cmd.CommandText = $@"
SELECT * FROM dbo.[{TblKampagnePlatz}]
WHERE firma_id = @firma_id AND kampagne_id IN ({InListe(cmd, chunk, "k")})
ORDER BY kampagne_id, lagerort_id;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                rows.Add(SqlModelMapper.Map<BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagnePlatz>(reader));
            }
        }
        // The SQL ORDER BY only sorts within one chunk. Distinct keeps the caller's id order, so
        // chunk results can arrive out of order, for example ids [7, 2]. This final sort restores
        // one global order.
        return rows.OrderBy(p => p.KampagneId).ThenBy(p => p.LagerortId).ToList();
    });

    public Task InsertInventurKampagnePlaetzeAsync(IEnumerable<BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagnePlatz> plaetze) => KampagnenTabellen(async () =>
    {
        // Null entries are dropped, and an empty result means nothing is written.
        var liste = (plaetze?.Where(p => p != null).ToList()) ?? new List<BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagnePlatz>();
        if (liste.Count == 0) return;
        var ctx = GetCtx();

        await using var con = _connectionFactory();
        await con.OpenAsync();
        // All inserts share one transaction, so a failure in any row leaves none of them stored.
        await using var tx = (SqlTransaction)await con.BeginTransactionAsync();
        try
        {
            foreach (var p in liste)
            {
                // idempotent: bestehenden Platz nicht doppelt anlegen
                await using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                // The locked existence check makes the insert idempotent. A pair repeated in the
                // list is also skipped, because the earlier insert is visible in the same
                // transaction. The firm always comes from the context, not from the passed item.
                cmd.CommandText = $@"
IF NOT EXISTS (SELECT 1 FROM dbo.[{TblKampagnePlatz}] WITH (UPDLOCK, HOLDLOCK)
               WHERE firma_id = @firma_id AND kampagne_id = @kampagne AND lagerort_id = @ort)
    INSERT INTO dbo.[{TblKampagnePlatz}] (firma_id, kampagne_id, lagerort_id, aufgenommen_am)
    VALUES (@firma_id, @kampagne, @ort, @am);";
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                cmd.Parameters.AddWithValue("@kampagne", p.KampagneId);
                cmd.Parameters.AddWithValue("@ort", p.LagerortId);
                // An unset AufgenommenAm (default DateTime) is replaced by the current UTC time.
                cmd.Parameters.Add(new SqlParameter("@am", System.Data.SqlDbType.DateTime2) { Value = p.AufgenommenAm == default ? DateTime.UtcNow : p.AufgenommenAm });
                await cmd.ExecuteNonQueryAsync();
            }
            await tx.CommitAsync();
        }
        catch { try { await tx.RollbackAsync(); } catch { } throw; }
    });

    public Task<int> DeleteInventurKampagnePlaetzeAsync(int kampagneId, IEnumerable<int> lagerortIds) => KampagnenTabellen(async () =>
    {
        // Returns 0 without touching the database when no ids are given.
        var ids = (lagerortIds?.Distinct().ToList()) ?? new List<int>();
        if (ids.Count == 0) return 0;
        var ctx = GetCtx();
        var entfernt = 0;

        await using var con = _connectionFactory();
        await con.OpenAsync();
        // The chunks run as separate statements without a shared transaction. If a later chunk
        // fails, the deletions of the earlier chunks stay in place.
        foreach (var chunk in ids.Chunk(1000))
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText = $@"
DELETE FROM dbo.[{TblKampagnePlatz}]
WHERE firma_id = @firma_id AND kampagne_id = @kampagne AND lagerort_id IN ({InListe(cmd, chunk, "o")});";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@kampagne", kampagneId);
            // Adds up the deleted rows of all chunks, so the result counts only places that
            // actually existed.
            entfernt += await cmd.ExecuteNonQueryAsync();
        }
        return entfernt;
    });

    public Task<List<BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagneSitzung>> GetInventurKampagneSitzungenAsync(IEnumerable<int> kampagneIds)
        => KampagnenSitzungenLesen(kampagneIds, "kampagne_id");

    public Task<List<BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagneSitzung>> GetInventurKampagneSitzungenFuerInventurenAsync(IEnumerable<int> inventurIds)
        => KampagnenSitzungenLesen(inventurIds, "inventur_id");

    /// <summary>
    /// spalte is inserted directly into the SQL text. The two public wrappers pass only
    /// "kampagne_id" or "inventur_id".
    /// </summary>
    private Task<List<BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagneSitzung>> KampagnenSitzungenLesen(IEnumerable<int> werte, string spalte) => KampagnenTabellen(async () =>
    {
        var ids = (werte?.Distinct().ToList()) ?? new List<int>();
        var rows = new List<BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagneSitzung>();
        if (ids.Count == 0) return rows;
        var ctx = GetCtx();

        await using var con = _connectionFactory();
        await con.OpenAsync();
        foreach (var chunk in ids.Chunk(1000))
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText = $@"
SELECT * FROM dbo.[{TblKampagneSitzung}]
WHERE firma_id = @firma_id AND {spalte} IN ({InListe(cmd, chunk, "w")})
ORDER BY kampagne_id, inventur_id;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                rows.Add(SqlModelMapper.Map<BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagneSitzung>(reader));
            }
        }
        // Sorted again across chunks for the same reason as with the places: the ORDER BY only
        // applies within one chunk.
        return rows.OrderBy(z => z.KampagneId).ThenBy(z => z.InventurId).ToList();
    });

    /// <summary>
    /// Adds a session only if none exists yet for its inventur_id in this firm. Exactly one tuple
    /// element is non-null: the new session with its Id set, or the existing one as konflikt. The
    /// passed object is changed in place, and FirmaId and ZugeordnetAm are set even in the conflict
    /// case.
    /// </summary>
    public Task<(BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagneSitzung angelegt, BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagneSitzung konflikt)> InsertInventurKampagneSitzungExklusivAsync(BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagneSitzung zuordnung) => KampagnenTabellen(async () =>
    {
        if (zuordnung == null) throw new ArgumentNullException(nameof(zuordnung));
        var ctx = GetCtx();
        zuordnung.FirmaId = ctx.firma_id;
        if (zuordnung.ZugeordnetAm == default) zuordnung.ZugeordnetAm = DateTime.UtcNow;

        await using var con = _connectionFactory();
        await con.OpenAsync();
        // A serializable transaction together with the lock hints keeps the range for this
        // inventur_id locked until the commit. A parallel caller then waits and finds the new row.
        await using var tx = (SqlTransaction)await con.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        try
        {
            // UPDLOCK+HOLDLOCK macht den Check unter Parallel-Import race-fest: gibt es schon eine Sitzung fuer
            // diese Inventur, wird sie gemeldet statt stillschweigend mit einer zweiten ueberschrieben zu werden.
            BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagneSitzung? bestehende = null;
            await using (var pruef = con.CreateCommand())
            {
                pruef.Transaction = tx;
                pruef.CommandText = $@"
SELECT TOP 1 * FROM dbo.[{TblKampagneSitzung}] WITH (UPDLOCK, HOLDLOCK)
WHERE firma_id = @firma_id AND inventur_id = @inventur;";
                pruef.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                pruef.Parameters.AddWithValue("@inventur", zuordnung.InventurId);
                await using var r = await pruef.ExecuteReaderAsync();
                if (await r.ReadAsync()) bestehende = SqlModelMapper.Map<BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagneSitzung>(r);
            }
            if (bestehende != null)
            {
                // Committing here releases the locks taken by the check.
                await tx.CommitAsync();   // nichts geaendert, kein Fehler
                return ((BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagneSitzung?)null, bestehende);
            }

            // The INSERT statement and its parameter filling come from _builder. The plan runs
            // inside the same transaction.
            var plan = await _builder.BuildInsertAsync<BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagneSitzung>(con, TblKampagneSitzung, tx);
            await using (var pruef = con.CreateCommand())
            {
                pruef.Transaction = tx;
                pruef.CommandText = plan.Sql;
                plan.FillParams(pruef, zuordnung, ctx);
                // The scalar returned by the insert plan is converted to int and written into the
                // Id property.
                var neueId = await pruef.ExecuteScalarAsync();
                SqlModelMapper.TrySet(zuordnung, "Id", Convert.ToInt32(neueId));
            }
            await tx.CommitAsync();
            return (zuordnung, (BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagneSitzung?)null);
        }
        catch { try { await tx.RollbackAsync(); } catch { } throw; }
    });

    /// <summary>
    /// Both bounds are cut to midnight by .Date, so the range is whole days [von, bisExklusiv). For
    /// example, a bisExklusiv on day D at 09:30 becomes D at 00:00, so nothing from day D is
    /// included. Both values on the same day give an empty range. The result starts with the newest
    /// start time, with id descending as the tie-breaker.
    /// </summary>
    public async Task<List<BribeRio.SharedModels.LagerplatzInventur>> GetInventurenNachStichtagAsync(DateTime von, DateTime bisExklusiv)
    {
        var ctx = GetCtx();
        var result = new List<BribeRio.SharedModels.LagerplatzInventur>();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // Filter auf das fachliche Datum (Stichtag; Altdaten ohne -> gestartet_am), nicht auf gestartet_am:
        // so landen rueckdatierte Nachschauen im erwarteten Zeitraum.
        cmd.CommandText = @"
SELECT * FROM dbo.[lagerplatz_inventuren]
WHERE firma_id = @firma_id
  AND ((stichtag >= @von AND stichtag < @bis)
       OR (stichtag IS NULL AND gestartet_am >= @von AND gestartet_am < @bis))
ORDER BY gestartet_am DESC, id DESC;";
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        cmd.Parameters.Add(new SqlParameter("@von", System.Data.SqlDbType.DateTime2) { Value = von.Date });
        cmd.Parameters.Add(new SqlParameter("@bis", System.Data.SqlDbType.DateTime2) { Value = bisExklusiv.Date });
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(SqlModelMapper.Map<BribeRio.SharedModels.LagerplatzInventur>(reader));
        }
        return result;
    }

    public async Task<List<int>> GetInventurJahreAsync()
    {
        var ctx = GetCtx();
        var jahre = new List<int>();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // The year comes from the stichtag, or from gestartet_am when no stichtag is set. This
        // matches the filter in GetInventurenNachStichtagAsync.
        cmd.CommandText = @"
SELECT DISTINCT YEAR(COALESCE(stichtag, gestartet_am))
FROM dbo.[lagerplatz_inventuren]
WHERE firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // A row where both dates are NULL gives a NULL year and is skipped.
            if (!reader.IsDBNull(0)) jahre.Add(reader.GetInt32(0));
        }
        // Sorted in memory with the newest year first, since the SQL does not set an order.
        return jahre.OrderByDescending(j => j).ToList();
    }
}
