/*
 * Handles the per-company shipping settings: sender profiles, packaging templates, shipping rules
 * and print settings can be listed, added, updated and deleted, and return shipments can be read.
 * Every method opens its own connection from _connectionFactory, runs its command or commands, and
 * disposes everything before returning. Most methods take the company from GetCtx() and either
 * filter by firma_id or write it onto the entity. DeleteVersandServiceAsync filters by id alone,
 * and GetRetourShipmentsAsync takes the company as an argument. Inserts and updates run SQL plans
 * that _builder builds on the open connection; FillParams binds the entity's values, and the
 * insert's scalar result is written back as Id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.Database;
using BribeRio.SharedModels.Versand;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// SQL-Repository für Versand.
    /// Nutzt SqlAutoCommandBuilder für Insert/Update; Tabellennamen bleiben konstant.
    /// </summary>
    public sealed partial class SqlVersandRepository : IVersandRepository, IVersandKernRepository
    {
        /// <summary>
        /// Deletes a shipping service by id alone, with no firma_id condition, unlike the other
        /// deletes here. If no row matches, the method still returns normally and reports nothing.
        /// </summary>
        public async Task DeleteVersandServiceAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"DELETE FROM dbo.[versand_services] WHERE id = @id;";
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
        }

        // ---------- Absender-Profile ----------

        public async Task<List<AbsenderProfil>> GetAbsenderProfileAsync()
        {
            var ctx = GetCtx();
            var list = new List<AbsenderProfil>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // With ist_standard DESC, rows whose flag has the higher value come first, so the
            // default profile leads. The rest are sorted by name.
            cmd.CommandText = @"
SELECT * FROM dbo.[absender_profile]
WHERE firma_id = @firma_id
ORDER BY ist_standard DESC, name;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<AbsenderProfil>(r));
            return list;
        }

        /// <summary>
        /// FirmaId is overwritten with the context company before the insert plan is filled.
        /// Whatever company the incoming object carried, the row is stored under the caller's
        /// current company.
        /// </summary>
        public async Task<AbsenderProfil> AddAbsenderProfilAsync(AbsenderProfil profil)
        {
            if (profil == null) throw new ArgumentNullException(nameof(profil));
            var ctx = GetCtx();
            profil.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The plan is built after OpenAsync because the builder receives the open connection.
            var plan = await _builder.BuildInsertAsync<AbsenderProfil>(con, TblAbsender, null, null);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, profil, ctx);

            // ExecuteScalarAsync returns the first column of the first row the plan's SQL yields.
            // Convert.ToInt32 turns a null result into 0 but throws on DBNull. So a generated key
            // of 42 becomes Id 42, and no result at all leaves Id 0.
            var id = await cmd.ExecuteScalarAsync();
            // TrySet writes the new key by property name "Id" onto the same instance that is
            // returned.
            SqlModelMapper.TrySet(profil, "Id", Convert.ToInt32(id));
            return profil;
        }

        public async Task<AbsenderProfil> UpdateAbsenderProfilAsync(AbsenderProfil profil)
        {
            if (profil == null) throw new ArgumentNullException(nameof(profil));
            var ctx = GetCtx();
            profil.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The update plan is keyed on "id" and "firma_id", and profil.Id is passed as the key
            // value in FillParams. The affected-row count is not checked. If the id is unknown or
            // belongs to another company, nothing changes and the object is still returned as if
            // saved.
            var plan = await _builder.BuildUpdateAsync<AbsenderProfil>(con, TblAbsender, "id", "firma_id", null, null);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, profil, ctx, profil.Id);
            await cmd.ExecuteNonQueryAsync();
            return profil;
        }

        public async Task DeleteAbsenderProfilAsync(int id)
        {
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Both id and the context company must match. An id from another company deletes
            // nothing and raises no error.
            cmd.CommandText = @"
DELETE FROM dbo.[absender_profile]
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await cmd.ExecuteNonQueryAsync();
        }

        // ---------- Verpackungsvorlagen ----------

        public async Task<List<Verpackungsvorlage>> GetVerpackungsvorlagenAsync()
        {
            var ctx = GetCtx();
            var list = new List<Verpackungsvorlage>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Templates are sorted by sort_order first and then by name, so equal sort values fall
            // back to alphabetical order.
            cmd.CommandText = @"
SELECT * FROM dbo.[verpackungsvorlagen]
WHERE firma_id = @firma_id
ORDER BY sort_order, name;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<Verpackungsvorlage>(r));
            return list;
        }

        public async Task<Verpackungsvorlage> AddVerpackungsvorlageAsync(Verpackungsvorlage vorlage)
        {
            if (vorlage == null) throw new ArgumentNullException(nameof(vorlage));
            var ctx = GetCtx();
            // Same stamping as for profiles: the template is always written under the current
            // company, so the returned object reflects what was stored.
            vorlage.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<Verpackungsvorlage>(con, TblVerpackung, null, null);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, vorlage, ctx);

            var id = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(vorlage, "Id", Convert.ToInt32(id));
            return vorlage;
        }

        public async Task<Verpackungsvorlage> UpdateVerpackungsvorlageAsync(Verpackungsvorlage vorlage)
        {
            if (vorlage == null) throw new ArgumentNullException(nameof(vorlage));
            var ctx = GetCtx();
            vorlage.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Same key pair as the other updates. If the id does not match within the current
            // company, the update silently changes no row.
            var plan = await _builder.BuildUpdateAsync<Verpackungsvorlage>(con, TblVerpackung, "id", "firma_id", null, null);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, vorlage, ctx, vorlage.Id);
            await cmd.ExecuteNonQueryAsync();
            return vorlage;
        }

        public async Task DeleteVerpackungsvorlageAsync(int id)
        {
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.[verpackungsvorlagen]
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns usage per packaging template: how many packages reference it and the latest
        /// label timestamp. Only templates with at least one package in the current company produce
        /// an entry, so the result can be shorter than the input.
        /// </summary>
        public async Task<List<VerpackungsNutzung>> GetVerpackungsNutzungAsync(IReadOnlyCollection<int> vorlageIds)
        {
            var result = new List<VerpackungsNutzung>();
            // Null input becomes empty, non-positive ids are dropped and duplicates removed. For
            // example, [3, 0, 3, -1, 7] becomes [3, 7]. If nothing remains, an empty list is
            // returned before any connection is opened.
            var ids = (vorlageIds ?? Array.Empty<int>()).Where(id => id > 0).Distinct().ToList();
            if (ids.Count == 0) return result;

            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            // SQL Server kennt kein UNNEST – IN-Liste als Parameter binden.
            foreach (var chunk in ids.Chunk(500))
            {
                using var cmd = con.CreateCommand();
                // Names restart at @v0 for every chunk; that is fine because each chunk gets its
                // own command.
                var paramNames = chunk.Select((_, i) => "@v" + i).ToList();
                // Table names are interpolated from constants, and every value is bound as a
                // parameter. Packages carry no company themselves, so the join to the shipment
                // supplies firma_id. GROUP BY ensures each template id appears once per chunk, and
                // since each id sits in exactly one chunk, once overall.
                cmd.CommandText = $@"
SELECT p.verpackungsvorlage_id, COUNT(*) AS anzahl, MAX(p.label_erstellt_am) AS zuletzt
FROM dbo.[{TblPaket}] p
INNER JOIN dbo.[{TblShipment}] s ON s.id = p.shipment_id
WHERE s.firma_id = @firma_id AND p.verpackungsvorlage_id IN ({string.Join(", ", paramNames)})
GROUP BY p.verpackungsvorlage_id;";
                // Chunks of 500 keep each command at 501 parameters (500 ids plus @firma_id), well
                // under SQL Server's per-request limit of 2100. For example, 1200 ids run as three
                // queries of 500, 500 and 200.
                for (int i = 0; i < chunk.Length; i++) cmd.Parameters.AddWithValue(paramNames[i], chunk[i]);
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

                // The reader is disposed at the end of each loop iteration, before the next
                // chunk's command executes. Without Multiple Active Result Sets, one connection
                // cannot run a second command while a reader is still open.
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    // Columns are read by position: template id, package count, latest label date.
                    // MAX returns NULL when every label_erstellt_am in the group is null, which
                    // maps to a null timestamp.
                    result.Add(new VerpackungsNutzung(
                        Convert.ToInt32(r.GetValue(0)),
                        Convert.ToInt32(r.GetValue(1)),
                        r.IsDBNull(2) ? null : Convert.ToDateTime(r.GetValue(2))));
                }
            }
            return result;
        }

        // ---------- Versand-Regeln ----------

        public async Task<List<VersandRegel>> GetVersandRegelnAsync()
        {
            var ctx = GetCtx();
            var list = new List<VersandRegel>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Rules come back in ascending prioritaet, so the lowest value is first in the list.
            cmd.CommandText = @"
SELECT * FROM dbo.[versand_regeln]
WHERE firma_id = @firma_id
ORDER BY prioritaet;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<VersandRegel>(r));
            return list;
        }

        public async Task<VersandRegel> AddVersandRegelAsync(VersandRegel regel)
        {
            if (regel == null) throw new ArgumentNullException(nameof(regel));
            var ctx = GetCtx();
            // The rule is assigned to the context company before the insert, as with the other
            // setting types.
            regel.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<VersandRegel>(con, TblRegel, null, null);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, regel, ctx);

            var id = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(regel, "Id", Convert.ToInt32(id));
            return regel;
        }

        public async Task<VersandRegel> UpdateVersandRegelAsync(VersandRegel regel)
        {
            if (regel == null) throw new ArgumentNullException(nameof(regel));
            var ctx = GetCtx();
            regel.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // A rule from another company, or one with an unknown Id, matches no row; the update
            // is skipped silently and the rule is returned unchanged.
            var plan = await _builder.BuildUpdateAsync<VersandRegel>(con, TblRegel, "id", "firma_id", null, null);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, regel, ctx, regel.Id);
            await cmd.ExecuteNonQueryAsync();
            return regel;
        }

        public async Task DeleteVersandRegelAsync(int id)
        {
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.[versand_regeln]
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await cmd.ExecuteNonQueryAsync();
        }

        // ---------- Druck-Einstellungen ----------

        public async Task<List<DruckEinstellung>> GetDruckEinstellungenAsync()
        {
            var ctx = GetCtx();
            var list = new List<DruckEinstellung>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Print settings are ordered by name only.
            cmd.CommandText = @"
SELECT * FROM dbo.[druck_einstellungen]
WHERE firma_id = @firma_id
ORDER BY name;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<DruckEinstellung>(r));
            return list;
        }

        public async Task<DruckEinstellung> AddDruckEinstellungAsync(DruckEinstellung einstellung)
        {
            if (einstellung == null) throw new ArgumentNullException(nameof(einstellung));
            var ctx = GetCtx();
            // FirmaId from the context overrides the incoming value before the plan binds its
            // parameters.
            einstellung.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<DruckEinstellung>(con, TblDruck, null, null);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, einstellung, ctx);

            var id = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(einstellung, "Id", Convert.ToInt32(id));
            return einstellung;
        }

        public async Task<DruckEinstellung> UpdateDruckEinstellungAsync(DruckEinstellung einstellung)
        {
            if (einstellung == null) throw new ArgumentNullException(nameof(einstellung));
            var ctx = GetCtx();
            einstellung.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildUpdateAsync<DruckEinstellung>(con, TblDruck, "id", "firma_id", null, null);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, einstellung, ctx, einstellung.Id);
            await cmd.ExecuteNonQueryAsync();
            return einstellung;
        }

        public async Task DeleteDruckEinstellungAsync(int id)
        {
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.[druck_einstellungen]
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await cmd.ExecuteNonQueryAsync();
        }

        // ---------- Retouren ----------

        public async Task<List<RetourShipment>> GetRetourShipmentsAsync(int firmaId)
        {
            // The company is taken from the firmaId argument rather than GetCtx(), so the caller
            // decides which company's returns are read. The newest erstellt_am comes first.
            var list = new List<RetourShipment>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.[retour_shipments]
WHERE firma_id = @firma_id
ORDER BY erstellt_am DESC;";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<RetourShipment>(r));
            return list;
        }

        /// <summary>
        /// Looks up one return by id within the context company.
        /// </summary>
        public async Task<RetourShipment> GetRetourShipmentByIdAsync(int id)
        {
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.[retour_shipments]
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            // Returns null when there is no row, either because the id does not exist or because
            // it belongs to another company. Otherwise the first row is mapped while the reader is
            // positioned on it.
            return await r.ReadAsync() ? SqlModelMapper.Map<RetourShipment>(r) : null;
        }
    }
}
