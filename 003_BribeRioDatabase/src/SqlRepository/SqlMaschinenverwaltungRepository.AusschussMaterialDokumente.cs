/*
 * Books scrap quantities against repair records and manages materials, spare parts, machine
 * documents and document-to-machine assignments, with every statement restricted to the company id
 * from `_firmaIdProvider` or from `GetCtx()`. A scrap booking runs inside one transaction in this
 * order: lock and read the repair, look up the request id among earlier time events so that a
 * repeated call books nothing twice, update the quantity (closing the repair once scrap reaches
 * the total), insert a time event, then reread the row before committing. The other methods each
 * open their own connection, run one statement and map rows through `SqlModelMapper`. Inserts and
 * updates take their SQL and parameter filling from `_builder` plans.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Data.Common;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.Database.Maschinenverwaltung;

namespace BribeRio.Database.SqlRepository
{
    public partial class SqlMaschinenverwaltungRepository : IMaschinenverwaltungRepository
    {
        /// <summary>
        /// Returns the reread repair after a successful booking. It returns the unchanged current
        /// repair when this `requestId` was already booked on the same repair. It returns null for
        /// every rejection. Example: total 10, scrap 7, `menge` 3 gives new scrap 10, so the repair
        /// is closed with outcome scrap; `menge` 4 exceeds the remaining 3 and yields null.
        /// </summary>
        public async Task<Reparatur> BucheAusschussAsync(
            int                              reparaturId,
            decimal                          menge,
            int?                             mitarbeiterId,
            string                           mitarbeiterName,
            DateTime                         zeitpunkt,
            Guid                             requestId)
        {
            // Rejects bad ids, an empty request id and quantities that `AusschussBuchungRegeln`
            // refuses, before any database work.
            if (reparaturId <= 0 || requestId == Guid.Empty || !AusschussBuchungRegeln.IstPersistierbar(menge))
                return null;

            // A company id of zero or below means there is no company context, so nothing is
            // booked.
            int firmaId = _firmaIdProvider();
            if (firmaId <= 0)
                return null;

            using SqlConnection con = _connectionFactory();
            // Every early return below disposes the transaction without committing it, which rolls
            // back whatever was already written.
            await con.OpenAsync();
            using SqlTransaction tx = con.BeginTransaction();

            Reparatur aktuell;
            using (SqlCommand select = con.CreateCommand())
            {
                select.Transaction = tx;
                // `UPDLOCK, HOLDLOCK` keep the repair row locked until commit, so concurrent
                // bookings on the same repair queue up between this read and the update instead of
                // both reading the same scrap amount.
                select.CommandText = @"
SELECT TOP 1 *
FROM dbo.MV_Reparaturen WITH (UPDLOCK, HOLDLOCK)
WHERE id = @id AND firma_id = @firma_id;";
                select.Parameters.AddWithValue("@id", reparaturId);
                select.Parameters.AddWithValue("@firma_id", firmaId);

                using SqlDataReader reader = await select.ExecuteReaderAsync();
                aktuell = await reader.ReadAsync() ? SqlModelMapper.Map<Reparatur>(reader) : null;
            }

            // Covers both an unknown id and a repair that belongs to another company.
            if (aktuell == null)
                return null;

            int? vorhandeneReparaturId;
            using (SqlCommand select = con.CreateCommand())
            {
                select.Transaction = tx;
                // `HOLDLOCK` also protects the searched key range. A parallel call with the same
                // request id therefore waits until this transaction inserts or abandons its event
                // row.
                select.CommandText = @"
SELECT TOP 1 reparatur_id
FROM dbo.MV_ReparaturZeitEreignisse WITH (UPDLOCK, HOLDLOCK)
WHERE firma_id = @firma_id AND ausschuss_request_id = @request_id;";
                select.Parameters.AddWithValue("@firma_id", firmaId);
                select.Parameters.AddWithValue("@request_id", requestId);
                object existing = await select.ExecuteScalarAsync();
                // `ExecuteScalar` yields null when no row matches and `DBNull` when the column is
                // NULL; both mean no earlier booking.
                vorhandeneReparaturId =
                    existing == null || existing == System.DBNull.Value ? null : Convert.ToInt32(existing);
            }

            // A request id already booked on this repair is treated as a repeat and returns the
            // current state without booking again. The same request id found on a different repair
            // yields null.
            if (vorhandeneReparaturId.HasValue)
                return vorhandeneReparaturId == reparaturId ? aktuell : null;

            // Blocks bookings on repairs in clarification or closed status, and on inconsistent
            // stored amounts. It also blocks any quantity above the remaining amount. Example:
            // total 5 and scrap 5 leave 0 remaining, so any positive `menge` is rejected.
            if (aktuell.Status == ReparaturStatus.Klaerung
                || Reparatur.IstAbgeschlossenStatus(aktuell.Status)
                || aktuell.GesamtMenge <= 0
                || aktuell.AusschussMenge < 0
                || aktuell.AusschussMenge > aktuell.GesamtMenge
                || menge > (aktuell.GesamtMenge - aktuell.AusschussMenge))
            {
                return null;
            }

            // `vollstaendig` only selects the closing reason text; whether the status actually
            // changes is decided again inside the UPDATE from the stored values.
            decimal neuAusschuss = aktuell.AusschussMenge + menge;
            bool vollstaendig = neuAusschuss == aktuell.GesamtMenge;
            string grund = vollstaendig
                ? $"Gesamtmenge vollstaendig als Ausschuss gebucht ({neuAusschuss:0.###} von {aktuell.GesamtMenge:0.###})."
                : "";

            using (SqlCommand update = con.CreateCommand())
            {
                update.Transaction = tx;
                // Inside SET, every `ausschuss_menge` refers to the value before the update, so
                // each CASE tests the same new sum. The WHERE repeats the C# checks against the
                // locked row, so a mismatch leaves zero rows affected rather than writing a bad
                // amount.
                update.CommandText = @"
UPDATE dbo.MV_Reparaturen
SET ausschuss_menge = ausschuss_menge + @menge,
    status = CASE WHEN ausschuss_menge + @menge = gesamt_menge THEN @status_geschlossen ELSE status END,
    abschluss_ergebnis = CASE WHEN ausschuss_menge + @menge = gesamt_menge THEN @ergebnis_ausschuss ELSE abschluss_ergebnis END,
    abschlussdatum = CASE WHEN ausschuss_menge + @menge = gesamt_menge THEN @zeitpunkt ELSE abschlussdatum END,
    tatsaechliche_endzeit = CASE WHEN ausschuss_menge + @menge = gesamt_menge THEN @zeitpunkt ELSE tatsaechliche_endzeit END,
    abschluss_grund = CASE WHEN ausschuss_menge + @menge = gesamt_menge THEN @abschluss_grund ELSE abschluss_grund END,
    geaendert_am = @zeitpunkt
WHERE id = @id
  AND firma_id = @firma_id
  AND @menge > 0
  AND gesamt_menge > 0
  AND ausschuss_menge >= 0
  AND ausschuss_menge <= gesamt_menge
  AND ausschuss_menge + @menge <= gesamt_menge;";
                update.Parameters.AddWithValue("@id", reparaturId);
                update.Parameters.AddWithValue("@firma_id", firmaId);
                // Fixes the parameter type at decimal(18,3) instead of letting `AddWithValue`
                // infer precision and scale from the value.
                update.Parameters.Add("@menge", System.Data.SqlDbType.Decimal).Precision = 18;
                update.Parameters["@menge"].Scale = 3;
                update.Parameters["@menge"].Value = menge;
                update.Parameters.AddWithValue("@status_geschlossen", (int)ReparaturStatus.Geschlossen);
                update.Parameters.AddWithValue("@ergebnis_ausschuss", (int)ReparaturAbschlussergebnis.Ausschuss);
                update.Parameters.AddWithValue("@abschluss_grund", grund);
                update.Parameters.AddWithValue("@zeitpunkt", zeitpunkt);
                int affected = await update.ExecuteNonQueryAsync();
                // Zero affected rows means a WHERE guard failed; returning here leaves the
                // transaction uncommitted.
                if (affected != 1)
                    return null;
            }

            using (SqlCommand ereignis = con.CreateCommand())
            {
                ereignis.Transaction = tx;
                // The stored `ausschuss_request_id` is what the earlier lookup finds when the same
                // request arrives again.
                ereignis.CommandText = @"
INSERT INTO dbo.MV_ReparaturZeitEreignisse
    (firma_id, reparatur_id, ereignis, zeitpunkt, mitarbeiter_id, mitarbeiter_name, notiz, erstellt_am, ausschuss_request_id)
VALUES
    (@firma_id, @reparatur_id, @ereignis, @zeitpunkt, @mitarbeiter_id, @mitarbeiter_name, @notiz, @erstellt_am, @request_id);";
                ereignis.Parameters.AddWithValue("@firma_id", firmaId);
                ereignis.Parameters.AddWithValue("@reparatur_id", reparaturId);
                ereignis.Parameters.AddWithValue("@ereignis", (int)ReparaturZeitEreignisTyp.AusschussGebucht);
                ereignis.Parameters.AddWithValue("@zeitpunkt", zeitpunkt);
                // A missing employee id is written as SQL NULL; a null name becomes an empty
                // string after trimming.
                ereignis.Parameters.AddWithValue("@mitarbeiter_id", (object)mitarbeiterId ?? System.DBNull.Value);
                ereignis.Parameters.AddWithValue("@mitarbeiter_name", mitarbeiterName?.Trim() ?? "");
                ereignis.Parameters.AddWithValue("@notiz", $"{menge:0.###} Ausschuss gebucht");
                ereignis.Parameters.AddWithValue("@erstellt_am", zeitpunkt);
                ereignis.Parameters.AddWithValue("@request_id", requestId);
                await ereignis.ExecuteNonQueryAsync();
            }

            Reparatur ergebnis;
            // Rereads inside the transaction so the caller sees status, outcome and dates as the
            // UPDATE computed them, not as estimated in C#.
            using (SqlCommand select = con.CreateCommand())
            {
                select.Transaction = tx;
                select.CommandText = @"
SELECT TOP 1 *
FROM dbo.MV_Reparaturen
WHERE id = @id AND firma_id = @firma_id;";
                select.Parameters.AddWithValue("@id", reparaturId);
                select.Parameters.AddWithValue("@firma_id", firmaId);
                using SqlDataReader reader = await select.ExecuteReaderAsync();
                ergebnis = await reader.ReadAsync() ? SqlModelMapper.Map<Reparatur>(reader) : null;
            }

            if (ergebnis == null)
                return null;

            // The commit happens only after the reread succeeds; any earlier return or exception
            // discards the update and the event together.
            tx.Commit();
            return ergebnis;
        }

        /// <summary>
        /// Soft delete: `geloescht_am` and `geloescht_von` are set only on the first call, so
        /// repeat calls keep the first deletion time and user. An id that is unknown or belongs to
        /// another company changes no row and raises no error.
        /// </summary>
        public async Task DeleteReparaturAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
UPDATE dbo.MV_Reparaturen
SET geloescht_am = COALESCE(geloescht_am, SYSUTCDATETIME()),
    geloescht_von = CASE
        WHEN geloescht_am IS NULL THEN @geloescht_von
        ELSE geloescht_von
    END
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            // An unknown user is stored as an empty string rather than NULL.
            cmd.Parameters.AddWithValue("@geloescht_von", _userIdProvider()?.ToString() ?? "");

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Loads all materials of the current company sorted by name and wraps them in a new
        /// `ObservableCollection`.
        /// </summary>
        public async Task<ObservableCollection<MaschinenMaterial>> GetMaterialienAsync()
        {
            var list = new List<MaschinenMaterial>();

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();

            cmd.CommandText = "SELECT * FROM dbo.MV_Materialien WHERE firma_id = @firma_id ORDER BY material_name;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<MaschinenMaterial>(r));

            return new ObservableCollection<MaschinenMaterial>(list);
        }

        /// <summary>
        /// Sets the company and both timestamps on the passed object, inserts it through the
        /// builder's plan and stores the first column of the result, converted to int, as its new
        /// `Id`. It returns the same instance.
        /// </summary>
        public async Task<MaschinenMaterial> AddMaterialAsync(MaschinenMaterial m)
        {
            var ctx = GetCtx();
            m.Firma_Id = ctx.firma_id;
            m.ErstelltAm = DateTime.Now;
            m.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<MaschinenMaterial>(con, "MV_Materialien");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, m, ctx);

            var result = await cmd.ExecuteScalarAsync();
            m.Id = Convert.ToInt32(result);
            return m;
        }

        /// <summary>
        /// Only `GeaendertAm` is refreshed; the plan matches on `id` and `firma_id`. The affected
        /// row count is not checked, so `m` comes back unchanged when no row matched. A missing
        /// user id is passed as `Guid.Empty`.
        /// </summary>
        public async Task<MaschinenMaterial> UpdateMaterialAsync(MaschinenMaterial m)
        {
            m.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildUpdateAsync<MaschinenMaterial>(con, "MV_Materialien", idColumn: "id", firmaIdColumn: "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, m, new SqlAutoCommandBuilder.SqlRepoContext(_firmaIdProvider(), _userIdProvider() ?? Guid.Empty), m.Id);

            await cmd.ExecuteNonQueryAsync();
            return m;
        }

        /// <summary>
        /// Hard delete limited to the current company; an unknown id simply affects no row.
        /// </summary>
        public async Task DeleteMaterialAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.MV_Materialien WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Loads the company's spare parts ordered by name into a new `ObservableCollection`.
        /// </summary>
        public async Task<ObservableCollection<MaschinenErsatzteil>> GetErsatzteileAsync()
        {
            var list = new List<MaschinenErsatzteil>();

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();

            cmd.CommandText = "SELECT * FROM dbo.MV_Ersatzteile WHERE firma_id = @firma_id ORDER BY name;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<MaschinenErsatzteil>(r));

            return new ObservableCollection<MaschinenErsatzteil>(list);
        }

        /// <summary>
        /// Works like `AddMaterialAsync`: it fills the company and timestamps, inserts through the
        /// builder plan and assigns the returned scalar as `Id`.
        /// </summary>
        public async Task<MaschinenErsatzteil> AddErsatzteilAsync(MaschinenErsatzteil e)
        {
            var ctx = GetCtx();
            e.Firma_Id = ctx.firma_id;
            e.ErstelltAm = DateTime.Now;
            e.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<MaschinenErsatzteil>(con, "MV_Ersatzteile");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, e, ctx);

            var result = await cmd.ExecuteScalarAsync();
            e.Id = Convert.ToInt32(result);
            return e;
        }

        /// <summary>
        /// Works like `UpdateMaterialAsync` against `MV_Ersatzteile`, with the same unchecked row
        /// count.
        /// </summary>
        public async Task<MaschinenErsatzteil> UpdateErsatzteilAsync(MaschinenErsatzteil e)
        {
            e.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildUpdateAsync<MaschinenErsatzteil>(con, "MV_Ersatzteile", idColumn: "id", firmaIdColumn: "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, e, new SqlAutoCommandBuilder.SqlRepoContext(_firmaIdProvider(), _userIdProvider() ?? Guid.Empty), e.Id);

            await cmd.ExecuteNonQueryAsync();
            return e;
        }

        /// <summary>
        /// Hard delete of a spare part, limited to the current company.
        /// </summary>
        public async Task DeleteErsatzteilAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.MV_Ersatzteile WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns the machine's documents for the current company, newest `erstellt_am` first, as
        /// a plain list.
        /// </summary>
        public async Task<List<MaschinenDokument>> GetDokumenteByMaschineAsync(int maschineId)
        {
            var list = new List<MaschinenDokument>();

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();

            cmd.CommandText = "SELECT * FROM dbo.MV_Dokumente WHERE firma_id = @firma_id AND maschine_id = @maschine_id ORDER BY erstellt_am DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@maschine_id", maschineId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<MaschinenDokument>(r));

            return list;
        }

        /// <summary>
        /// Sets only the company and `ErstelltAm` before insertion; the scalar result of the plan
        /// becomes the new `Id`.
        /// </summary>
        public async Task<MaschinenDokument> AddDokumentAsync(MaschinenDokument d)
        {
            var ctx = GetCtx();
            d.Firma_Id = ctx.firma_id;
            d.ErstelltAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<MaschinenDokument>(con, "MV_Dokumente");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, d, ctx);

            var result = await cmd.ExecuteScalarAsync();
            d.Id = Convert.ToInt32(result);
            return d;
        }

        /// <summary>
        /// Hard delete of a document row, limited to the current company.
        /// </summary>
        public async Task DeleteDokumentAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.MV_Dokumente WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns the document assignments of one machine, most recently assigned first.
        /// </summary>
        public async Task<List<ObjektDokument>> GetObjektDokumenteByMaschineAsync(int maschineId)
        {
            var list = new List<ObjektDokument>();

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();

            cmd.CommandText = "SELECT * FROM dbo.MV_ObjektDokumente WHERE firma_id = @firma_id AND maschine_id = @maschine_id ORDER BY zugewiesen_am DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@maschine_id", maschineId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<ObjektDokument>(r));

            return list;
        }

        /// <summary>
        /// The single batch inserts the assignment only if it is missing, then selects it. A
        /// repeated call therefore returns the existing row with its original `zugewiesen_am`
        /// instead of creating a duplicate.
        /// </summary>
        public async Task<ObjektDokument> AddObjektDokumentAsync(int maschineId, int dokumentId)
        {
            int firmaId = _firmaIdProvider();

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();

            cmd.CommandText = @"
IF NOT EXISTS (SELECT 1 FROM dbo.MV_ObjektDokumente WHERE firma_id = @firma_id AND maschine_id = @maschine_id AND dokument_id = @dokument_id)
BEGIN
    INSERT INTO dbo.MV_ObjektDokumente (firma_id, maschine_id, dokument_id, zugewiesen_am)
    VALUES (@firma_id, @maschine_id, @dokument_id, GETDATE());
END
SELECT * FROM dbo.MV_ObjektDokumente WHERE firma_id = @firma_id AND maschine_id = @maschine_id AND dokument_id = @dokument_id;";

            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@maschine_id", maschineId);
            cmd.Parameters.AddWithValue("@dokument_id", dokumentId);

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<ObjektDokument>(r);

            // Reached only when the SELECT returned no row; the object then carries just the three
            // ids and no database `Id` or assignment time.
            return new ObjektDokument { Firma_Id = firmaId, MaschineId = maschineId, DokumentId = dokumentId };
        }
    }
}
