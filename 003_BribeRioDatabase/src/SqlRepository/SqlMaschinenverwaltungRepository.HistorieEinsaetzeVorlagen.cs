/*
 * Reads and writes machine history, the child rows of repairs (work times, planned deployments,
 * spare parts, staff), repair problem templates with their media, steps and parts, and work plan
 * templates. Every hand-written query and delete filters on the tenant id from _firmaIdProvider or
 * GetCtx. Simple reads and writes go through the shared QueryListAsync, QueryAllAsync,
 * QueryByIdAsync, InsertEntityAsync and UpdateEntityAsync helpers, or through SQL built by
 * _builder. Only ErsetzeGeplanteEinsaetzeAsync runs its steps in one transaction. The other
 * replace-all methods delete child rows and reinsert them in separate awaited calls, so rows
 * written before a failure are not undone by those methods.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;

namespace BribeRio.Database.SqlRepository;

public partial class SqlMaschinenverwaltungRepository : IMaschinenverwaltungRepository
{
    /// <summary>
    /// The tenant filter means an id that belongs to another firm matches no row, and the delete
    /// then finishes without an error.
    /// </summary>
    public async Task DeleteObjektDokumentAsync(int id)
    {
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM dbo.MV_ObjektDokumente WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        await cmd.ExecuteNonQueryAsync();
    }

    // === MASCHINEN-HISTORIE ===
    public async Task<List<MaschinenHistorie>> GetHistorieByMaschineAsync(int maschineId)
    {
        var list = new List<MaschinenHistorie>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // Returns rows newest first by zeitpunkt, and the result is empty when the machine has no
        // history for this firm.
        cmd.CommandText = "SELECT * FROM dbo.MV_Historie WHERE firma_id = @firma_id AND maschine_id = @maschine_id ORDER BY zeitpunkt DESC;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@maschine_id", maschineId);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<MaschinenHistorie>(r));
        return list;
    }

    /// <summary>
    /// The caller's Firma_Id and Zeitpunkt are overwritten, so history entries always carry the
    /// current tenant and the local server time of the insert.
    /// </summary>
    public async Task<MaschinenHistorie> AddHistorieAsync(MaschinenHistorie h)
    {
        var ctx = GetCtx();
        h.Firma_Id = ctx.firma_id;
        h.Zeitpunkt = DateTime.Now;

        using var con = _connectionFactory();
        await con.OpenAsync();
        // Passes a null transaction because this insert runs on its own connection.
        var sqlb = await _builder.BuildInsertAsync<MaschinenHistorie>(con, "MV_Historie", null);
        using var cmd = con.CreateCommand();
        cmd.CommandText = sqlb.Sql;
        sqlb.FillParams(cmd, h, ctx);
        // The scalar returned by the built insert is taken as the new row's id and written back
        // onto the caller's object.
        object? res = await cmd.ExecuteScalarAsync();
        h.Id = Convert.ToInt32(res);
        return h;
    }

    public async Task<List<Reparatur>> GetAbrechenbareReparaturenAsync()
    {
        var all = await GetReparaturenAsync();
        // Loads every repair and filters in memory. A repair is billable only if it is not
        // deleted, not yet billed, and its status counts as completed for
        // Reparatur.IstAbgeschlossenStatus.
        return all.Where(r => !r.IstGeloescht && !r.IstAbgerechnet && Reparatur.IstAbgeschlossenStatus(r.Status))
            .ToList();
    }

    public async Task<List<ReparaturArbeitszeit>> GetReparaturArbeitszeitenAsync(int reparaturId)
    {
        // Gets every work time row of one repair, including planned deployments.
        return await QueryListAsync<ReparaturArbeitszeit>("MV_ReparaturArbeitszeiten", "reparatur_id", reparaturId);
    }

    /// <summary>
    /// Lists planned deployments across all repairs of the current firm, ordered by date and then
    /// start time.
    /// </summary>
    public async Task<List<ReparaturArbeitszeit>> GetAlleGeplantenEinsaetzeAsync()
    {
        var result = new List<ReparaturArbeitszeit>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // The join also matches on firma_id and drops rows whose repair has geloescht_am set, so
        // entries of soft-deleted repairs are hidden.
        cmd.CommandText = "SELECT z.* FROM dbo.MV_ReparaturArbeitszeiten z\r\n" +
                          "INNER JOIN dbo.MV_Reparaturen r\r\n" +
                          "    ON r.id = z.reparatur_id AND r.firma_id = z.firma_id\r\n" +
                          "WHERE z.firma_id = @firma_id\r\n" +
                          "  AND z.taetigkeit = @taetigkeit\r\n" +
                          "  AND r.geloescht_am IS NULL\r\n" +
                          "ORDER BY z.datum, z.startzeit;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        // This literal must equal the one used in ErsetzeGeplanteEinsaetzeAsync, or planned rows
        // are neither listed nor replaced.
        cmd.Parameters.AddWithValue("@taetigkeit", "Einsatz geplant");
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(SqlModelMapper.Map<ReparaturArbeitszeit>(reader));
        return result;
    }

    /// <summary>
    /// Saves the repair header and replaces only its "Einsatz geplant" work time rows. Other work
    /// time rows stay untouched, and a failure in any step rolls everything back.
    /// </summary>
    public async Task ErsetzeGeplanteEinsaetzeAsync(Reparatur reparatur, IEnumerable<ReparaturArbeitszeit> geplanteEinsaetze)
    {
        var ctx = GetCtx();
        reparatur.GeaendertAm = DateTime.Now;
        // Enumerates the input once, before the connection and transaction are opened.
        var planungen = geplanteEinsaetze.ToList();

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var tx = con.BeginTransaction();
        try
        {
            // The builder gets the transaction because any command on a connection with an open
            // SqlClient transaction must be enlisted in it.
            var ub = await _builder.BuildUpdateAsync<Reparatur>(con, "MV_Reparaturen", "id", "firma_id", tx);
            using (var update = con.CreateCommand())
            {
                update.Transaction = tx;
                update.CommandText = ub.Sql;
                // reparatur.Id is the key value for the update's WHERE clause.
                ub.FillParams(update, reparatur, ctx, reparatur.Id);
                await update.ExecuteNonQueryAsync();
            }

            // Deletion runs after the header update and before the inserts, so the new plan fully
            // replaces the old one.
            using (var delete = con.CreateCommand())
            {
                delete.Transaction = tx;
                delete.CommandText = "DELETE FROM dbo.MV_ReparaturArbeitszeiten\r\n" +
                                     "WHERE reparatur_id = @reparatur_id AND firma_id = @firma_id AND taetigkeit = @taetigkeit;";
                delete.Parameters.AddWithValue("@reparatur_id", reparatur.Id);
                delete.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                delete.Parameters.AddWithValue("@taetigkeit", "Einsatz geplant");
                await delete.ExecuteNonQueryAsync();
            }

            // The insert SQL is built once and reused for every planned row.
            var insertPlan = await _builder.BuildInsertAsync<ReparaturArbeitszeit>(con, "MV_ReparaturArbeitszeiten", tx);
            foreach (var p in planungen)
            {
                // The caller's objects are mutated: each is reset to id 0, tied to this repair and
                // tenant, and stamped. Taetigkeit is not set here, so a row can only be replaced
                // by the next call if the caller gave it the planned value.
                p.Id = 0;
                p.ReparaturId = reparatur.Id;
                p.Firma_Id = ctx.firma_id;
                p.ErstelltAm = DateTime.Now;
                p.GeaendertAm = DateTime.Now;
                using var insert = con.CreateCommand();
                insert.Transaction = tx;
                insert.CommandText = insertPlan.Sql;
                insertPlan.FillParams(insert, p, ctx);
                // The returned key is discarded, so the caller's objects keep Id 0 after saving.
                await insert.ExecuteScalarAsync();
            }
            tx.Commit();
        }
        catch
        {
            // Undoes the header update, the delete and any inserts, then rethrows the original
            // exception.
            tx.Rollback();
            throw;
        }
    }

    public async Task<List<ReparaturZeitEreignis>> GetReparaturZeitEreignisseAsync(int reparaturId)
    {
        return await QueryListAsync<ReparaturZeitEreignis>("MV_ReparaturZeitEreignisse", "reparatur_id", reparaturId);
    }

    /// <summary>
    /// Inserts one time event through the shared helper and returns the helper's result.
    /// </summary>
    public async Task<ReparaturZeitEreignis> AddReparaturZeitEreignisAsync(ReparaturZeitEreignis ereignis)
        => await InsertEntityAsync<ReparaturZeitEreignis>(ereignis, "MV_ReparaturZeitEreignisse");

    public async Task<List<ReparaturErsatzteilPosition>> GetReparaturErsatzteileAsync(int reparaturId)
    {
        return await QueryListAsync<ReparaturErsatzteilPosition>("MV_ReparaturErsatzteile", "reparatur_id", reparaturId);
    }

    public async Task<List<ReparaturMitarbeiterZuordnung>> GetReparaturMitarbeiterAsync(int reparaturId)
    {
        return await QueryListAsync<ReparaturMitarbeiterZuordnung>("MV_ReparaturMitarbeiter", "reparatur_id", reparaturId);
    }

    public async Task<List<ReparaturMitarbeiterZuordnung>> GetAlleReparaturMitarbeiterAsync()
    {
        return await QueryAllAsync<ReparaturMitarbeiterZuordnung>("MV_ReparaturMitarbeiter", "id");
    }

    /// <summary>
    /// Saves the repair through an update when Id is greater than 0, otherwise through an insert.
    /// It then replaces its work times, spare parts and staff rows, in that order, using the saved
    /// id.
    /// </summary>
    public async Task SaveReparaturKomplettAsync(Reparatur reparatur,
        IEnumerable<ReparaturArbeitszeit> arbeitszeiten,
        IEnumerable<ReparaturErsatzteilPosition> ersatzteile,
        IEnumerable<ReparaturMitarbeiterZuordnung> mitarbeiter)
    {
        var saved = reparatur.Id > 0
            ? await UpdateReparaturAsync(reparatur)
            : await AddReparaturAsync(reparatur);
        int repId = saved.Id;

        await DeleteChildRowsAsync("MV_ReparaturArbeitszeiten", repId);
        foreach (var az in arbeitszeiten)
        {
            // The incoming ids are discarded and every child is inserted as a new row under repId.
            az.Id = 0; az.ReparaturId = repId;
            await InsertEntityAsync(az, "MV_ReparaturArbeitszeiten");
        }

        await DeleteChildRowsAsync("MV_ReparaturErsatzteile", repId);
        foreach (var et in ersatzteile)
        {
            et.Id = 0; et.ReparaturId = repId;
            // Stock is reduced only for positions linked to a catalog part that were not reduced
            // before. The flag is set before the insert, so it is stored and a later save of the
            // same position does not subtract again.
            if (et.ErsatzteilId.HasValue && et.ErsatzteilId > 0 && !et.LagerReduziert)
            {
                // The whole parts list is loaded again for every position that qualifies.
                var stueckliste = await GetErsatzteileAsync();
                var ersatzteil = stueckliste.FirstOrDefault(x => x.Id == et.ErsatzteilId.Value);
                if (ersatzteil != null)
                {
                    // Stock never goes below zero. For example, a stock of 3 and a Menge of 5
                    // gives Math.Max(0, -2) = 0.
                    ersatzteil.Lagerbestand = Math.Max(0, ersatzteil.Lagerbestand - (double)et.Menge);
                    await UpdateErsatzteilAsync(ersatzteil);
                    et.LagerReduziert = true;
                }
            }
            await InsertEntityAsync(et, "MV_ReparaturErsatzteile");
        }

        await DeleteChildRowsAsync("MV_ReparaturMitarbeiter", repId);
        foreach (var m in mitarbeiter)
        {
            m.Id = 0; m.ReparaturId = repId;
            await InsertEntityAsync(m, "MV_ReparaturMitarbeiter");
        }
    }

    /// <summary>
    /// Does nothing if the repair is not found. Otherwise it sets the billed flag, the time, the
    /// status and the invoice references, storing a null invoice number as an empty string.
    /// </summary>
    public async Task MarkReparaturAbgerechnetAsync(int reparaturId, int? rechnungDokumentId, string rechnungNummer)
    {
        var r = await GetReparaturByIdAsync(reparaturId);
        if (r == null) return;
        r.IstAbgerechnet = true;
        r.AbgerechnetAm = DateTime.Now;
        r.Status = ReparaturStatus.Abgerechnet;
        r.RechnungDokumentId = rechnungDokumentId;
        r.RechnungNummer = rechnungNummer ?? "";
        await UpdateReparaturAsync(r);
    }

    // === PROBLEM-VORLAGEN ===
    public async Task<List<ReparaturProblemVorlage>> GetReparaturProblemVorlagenAsync()
        => await QueryAllAsync<ReparaturProblemVorlage>("MV_ReparaturProblemVorlagen", "problemname");
    public async Task<ReparaturProblemVorlage?> GetReparaturProblemVorlageByIdAsync(int id)
        => await QueryByIdAsync<ReparaturProblemVorlage>("MV_ReparaturProblemVorlagen", id);
    public async Task<ReparaturProblemVorlage> AddReparaturProblemVorlageAsync(ReparaturProblemVorlage v)
        => await InsertEntityAsync<ReparaturProblemVorlage>(v, "MV_ReparaturProblemVorlagen");
    public async Task<ReparaturProblemVorlage> UpdateReparaturProblemVorlageAsync(ReparaturProblemVorlage v)
        => await UpdateEntityAsync<ReparaturProblemVorlage>(v, "MV_ReparaturProblemVorlagen");

    public async Task<List<ReparaturProblemVorlageMedium>> GetReparaturProblemVorlageMedienAsync(int vorlageId)
        => await QueryListAsync<ReparaturProblemVorlageMedium>("MV_ReparaturProblemVorlageMedien", "vorlage_id", vorlageId);

    public async Task<ReparaturProblemVorlageMedium> AddReparaturProblemVorlageMediumAsync(ReparaturProblemVorlageMedium medium)
        => await InsertEntityAsync<ReparaturProblemVorlageMedium>(medium, "MV_ReparaturProblemVorlageMedien");

    /// <summary>
    /// The firma_id filter limits the delete to the current tenant's media.
    /// </summary>
    public async Task DeleteReparaturProblemVorlageMediumAsync(int mediumId)
    {
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM dbo.MV_ReparaturProblemVorlageMedien WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id", mediumId);
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<ReparaturProblemVorlageSchritt>> GetReparaturProblemVorlageSchritteAsync(int vorlageId)
        => await QueryListOrderedAsync<ReparaturProblemVorlageSchritt>("MV_ReparaturProblemVorlageSchritte",
            "vorlage_id", vorlageId, "reihenfolge");

    /// <summary>
    /// Replaces all steps of a template. The delete runs on this connection, while each insert goes
    /// through InsertEntityAsync.
    /// </summary>
    public async Task SaveReparaturProblemVorlageSchritteAsync(int vorlageId, IEnumerable<ReparaturProblemVorlageSchritt> schritte)
    {
        using var con = _connectionFactory();
        await con.OpenAsync();
        using (var del = con.CreateCommand())
        {
            del.CommandText = "DELETE FROM dbo.MV_ReparaturProblemVorlageSchritte WHERE vorlage_id = @id AND firma_id = @firma_id;";
            del.Parameters.AddWithValue("@id", vorlageId);
            del.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await del.ExecuteNonQueryAsync();
        }
        int nr = 0;
        foreach (var s in schritte)
        {
            s.Id = 0; s.VorlageId = vorlageId; s.Firma_Id = _firmaIdProvider();
            // Numbers the steps from 0 in input order, so three steps get 0, 1 and 2 whatever
            // Reihenfolge they had before.
            s.Reihenfolge = nr++;
            // Uses UTC here, while the other timestamps in this repository use local time.
            s.ErstelltAm = DateTime.UtcNow;
            await InsertEntityAsync<ReparaturProblemVorlageSchritt>(s, "MV_ReparaturProblemVorlageSchritte");
        }
    }

    public async Task DeleteReparaturProblemVorlageAsync(int id)
    {
        // Removes the template's child rows before the template row itself is deleted.
        await DeleteChildRowsByVorlageAsync(id, false);
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM dbo.MV_ReparaturProblemVorlagen WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<ReparaturProblemVorlageErsatzteil>> GetReparaturProblemVorlageErsatzteileAsync(int vorlageId)
        => await QueryListAsync<ReparaturProblemVorlageErsatzteil>("MV_ReparaturProblemVorlageErsatzteile", "vorlage_id", vorlageId);

    /// <summary>
    /// Inserts or updates the template, then replaces its spare part rows.
    /// </summary>
    public async Task SaveReparaturProblemVorlageKomplettAsync(ReparaturProblemVorlage vorlage, IEnumerable<ReparaturProblemVorlageErsatzteil> ersatzteile)
    {
        var saved = vorlage.Id > 0
            ? await UpdateReparaturProblemVorlageAsync(vorlage)
            : await AddReparaturProblemVorlageAsync(vorlage);
        // Copies the saved id and tenant back, so the caller's object matches the stored row after
        // an insert.
        vorlage.Id = saved.Id;
        vorlage.Firma_Id = saved.Firma_Id;

        await DeleteChildRowsByVorlageAsync(saved.Id, true);
        foreach (var e in ersatzteile)
        {
            // Each part row is inserted as new and linked to the saved template id.
            e.Id = 0; e.VorlageId = saved.Id;
            await InsertEntityAsync<ReparaturProblemVorlageErsatzteil>(e, "MV_ReparaturProblemVorlageErsatzteile");
        }
    }

    // === ARBEITSPLAN-VORLAGEN ===
    public async Task<List<ArbeitsplanVorlage>> GetArbeitsplanVorlagenAsync()
        => await QueryAllAsync<ArbeitsplanVorlage>("MV_ArbeitsplanVorlagen", "name");

    public async Task<ArbeitsplanVorlage?> GetArbeitsplanVorlageByIdAsync(int id)
        => await QueryByIdAsync<ArbeitsplanVorlage>("MV_ArbeitsplanVorlagen", id);

    /// <summary>
    /// Returns null for blank input without querying. Otherwise it loads all templates and returns
    /// the first active one whose trimmed article number matches without regard to case, so " ab-12
    /// " finds "AB-12".
    /// </summary>
    public async Task<ArbeitsplanVorlage?> GetArbeitsplanVorlageByArtikelnummerAsync(string artikelnummer)
    {
        if (string.IsNullOrWhiteSpace(artikelnummer)) return null;
        var all = await GetArbeitsplanVorlagenAsync();
        return all.FirstOrDefault(v => v.Aktiv
            && string.Equals(v.Artikelnummer?.Trim(), artikelnummer.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public async Task<ArbeitsplanVorlage> AddArbeitsplanVorlageAsync(ArbeitsplanVorlage v)
    {
        // Both timestamps are set at creation, so a new template starts out as unchanged.
        v.ErstelltAm = DateTime.Now; v.GeaendertAm = DateTime.Now;
        return await InsertEntityAsync<ArbeitsplanVorlage>(v, "MV_ArbeitsplanVorlagen");
    }

    public async Task<ArbeitsplanVorlage> UpdateArbeitsplanVorlageAsync(ArbeitsplanVorlage v)
    {
        // Only the change timestamp is refreshed, and ErstelltAm keeps whatever value the caller
        // passes in.
        v.GeaendertAm = DateTime.Now;
        return await UpdateEntityAsync<ArbeitsplanVorlage>(v, "MV_ArbeitsplanVorlagen");
    }

    public async Task DeleteArbeitsplanVorlageAsync(int id)
    {
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // One batch deletes the positions first and then the template, and both statements share
        // the @id and @firma_id parameters.
        cmd.CommandText = "DELETE FROM dbo.MV_ArbeitsplanVorlagePositionen WHERE vorlage_id = @id AND firma_id = @firma_id;\r\n" +
                          "DELETE FROM dbo.MV_ArbeitsplanVorlagen WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<ArbeitsplanVorlagePosition>> GetArbeitsplanVorlagePositionenAsync(int vorlageId)
    {
        var list = await QueryListAsync<ArbeitsplanVorlagePosition>("MV_ArbeitsplanVorlagePositionen", "vorlage_id", vorlageId);
        // Sorts in memory by SortOrder, and positions with equal SortOrder are ordered by
        // AgNummer.
        return list.OrderBy(p => p.SortOrder).ThenBy(p => p.AgNummer).ToList();
    }
}
