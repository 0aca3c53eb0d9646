/*
 * Reads and writes the shipping-related tables: return positions, carrier tariff entries, pickup
 * orders, shipping presets and Skonto presets. Each method opens its own connection from
 * _connectionFactory, runs its commands and disposes everything through await using. Rows are read
 * either through SqlModelMapper.Map or by column position, and inserts run SQL plans from
 * _builder, then write the returned key back onto the passed object. Most methods limit rows to
 * the firma_id from GetCtx(). Saving shipping presets replaces a firm's whole preset set inside
 * one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Versand;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Versand-Bereich: RETOUR-Positionen, Carrier-Tarif-Matrix,
    /// Pickup-Aufträge, Shipping- und Skonto-Presets.
    ///
    /// Die SELECTs laufen über <see cref="SqlModelMapper.Map{T}"/>,
    /// die INSERT/UPDATE-Befehle (RETOUR-Positionen, Tarif-Einträge, Pickups)
    /// baut das generische <see cref="SqlAutoCommandBuilder"/> pro Tabelle.
    /// </summary>
    public sealed partial class SqlVersandRepository : IVersandRepository, IVersandKernRepository
    {
        // ── RETOUR-Positionen ─────────────────────────────────────────────────
        public async Task<List<RetourPosition>> GetRetourPositionenAsync(int retourShipmentId)
        {
            var list = new List<RetourPosition>();
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // Filters only by the return shipment id and sorts by id; an unknown id gives an empty
            // list, not null.
            cmd.CommandText = @"
SELECT * FROM dbo.[retour_positionen]
WHERE retour_shipment_id = @rid
ORDER BY id;";
            cmd.Parameters.AddWithValue("@rid", retourShipmentId);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<RetourPosition>(r));
            return list;
        }

        public async Task<RetourPosition> AddRetourPositionAsync(RetourPosition position)
        {
            if (position == null) throw new ArgumentNullException(nameof(position));

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // The plan's SQL is run with ExecuteScalarAsync below, so it has to return the new key
            // as its first value; Convert.ToInt32 turns a null result into 0 and throws on DBNull.
            var plan = await _builder.BuildInsertAsync<RetourPosition>(con, TblRetourPos, null, null);

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, position, GetCtx());
            var id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            // The key is set by property name on the same instance, so the caller's object and the
            // returned object are one reference.
            SqlModelMapper.TrySet(position, "Id", id);
            return position;
        }

        public async Task DeleteRetourPositionAsync(int id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.[retour_positionen] WHERE id = @id;";
            cmd.Parameters.AddWithValue("@id", id);
            // An id with no matching row deletes nothing and raises no error, because the affected
            // row count is discarded.
            await cmd.ExecuteNonQueryAsync();
        }

        // ── Carrier-Tarif-Matrix ──────────────────────────────────────────────
        public async Task<List<CarrierTarifEintrag>> GetTarifEintraegeAsync(int carrierId)
        {
            // The firm from the context is part of the filter, so a carrier id only returns
            // entries of the current firm.
            var ctx = GetCtx();
            var list = new List<CarrierTarifEintrag>();
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.[carrier_tarif_eintraege]
WHERE carrier_id = @carrier_id AND firma_id = @firma_id
ORDER BY sort_order;";
            cmd.Parameters.AddWithValue("@carrier_id", carrierId);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<CarrierTarifEintrag>(r));
            return list;
        }

        public async Task<CarrierTarifEintrag> AddTarifEintragAsync(CarrierTarifEintrag eintrag)
        {
            if (eintrag == null) throw new ArgumentNullException(nameof(eintrag));

            var ctx = GetCtx();
            // Any FirmaId the caller set is overwritten, so a new entry is always stored under the
            // context firm.
            eintrag.FirmaId = ctx.firma_id;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<CarrierTarifEintrag>(con, TblTarif, null, null);

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx);
            var id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            SqlModelMapper.TrySet(eintrag, "Id", id);
            return eintrag;
        }

        public async Task<bool> UpdateTarifEintragPreisAsync(int id, decimal preis)
        {
            var ctx = GetCtx();
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
UPDATE dbo.[carrier_tarif_eintraege]
SET preis = @preis
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@preis", preis);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            var rows = await cmd.ExecuteNonQueryAsync();
            // False means no row matched, either because the id does not exist or because it
            // belongs to another firm. Example: id 7 of firm 2, called in the context of firm 1,
            // updates 0 rows and returns false.
            return rows > 0;
        }

        public async Task DeleteTarifEintraegeByCarrierAsync(int carrierId)
        {
            var ctx = GetCtx();
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.[carrier_tarif_eintraege]
WHERE carrier_id = @carrier_id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@carrier_id", carrierId);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            // Removes every tariff entry of this carrier for the current firm in one statement;
            // entries of other firms stay.
            await cmd.ExecuteNonQueryAsync();
        }

        // ── Pickup-Aufträge ───────────────────────────────────────────────────
        public async Task<List<PickupAuftrag>> GetPickupAuftraegeAsync(int firmaId)
        {
            var list = new List<PickupAuftrag>();
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.[pickup_auftraege]
WHERE firma_id = @firma_id
ORDER BY abholdatum DESC;";
            // The firm comes from the argument, not from GetCtx(). Newest pickup date comes first.
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<PickupAuftrag>(r));
            return list;
        }

        public async Task<PickupAuftrag?> GetPickupAuftragByIdAsync(int id)
        {
            var ctx = GetCtx();
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.[pickup_auftraege]
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
            // Only the first row is mapped; null is returned when the id is missing or belongs to
            // another firm.
            if (await r.ReadAsync())
                return SqlModelMapper.Map<PickupAuftrag>(r);
            return null;
        }

        public async Task<PickupAuftrag> AddPickupAuftragAsync(PickupAuftrag auftrag)
        {
            if (auftrag == null) throw new ArgumentNullException(nameof(auftrag));

            var ctx = GetCtx();
            auftrag.FirmaId = ctx.firma_id;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<PickupAuftrag>(con, TblPickup, null, null);

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, auftrag, ctx);
            var id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            SqlModelMapper.TrySet(auftrag, "Id", id);
            return auftrag;
        }

        public async Task<PickupAuftrag> UpdatePickupAuftragAsync(PickupAuftrag auftrag)
        {
            if (auftrag == null) throw new ArgumentNullException(nameof(auftrag));

            var ctx = GetCtx();
            // The firm is forced to the context firm before the plan fills its parameters, so the
            // caller cannot move the order to another firm.
            auftrag.FirmaId = ctx.firma_id;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // "id" and "firma_id" are passed as column names, and the key value itself is handed
            // to FillParams as auftrag.Id.
            var plan = await _builder.BuildUpdateAsync<PickupAuftrag>(
                con, TblPickup, "id", "firma_id", null, null);

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, auftrag, ctx, auftrag.Id);
            // The row count is ignored, so an update that matched nothing still returns the passed
            // object as if it were saved.
            await cmd.ExecuteNonQueryAsync();
            return auftrag;
        }

        public async Task DeletePickupAuftragAsync(int id)
        {
            var ctx = GetCtx();
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.[pickup_auftraege]
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task UpdatePickupStatusAsync(int id, string status, DateTime abholdatum)
        {
            var ctx = GetCtx();
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
UPDATE dbo.[pickup_auftraege]
SET status = @status, abholdatum = @abholdatum, geaendert_am = SYSUTCDATETIME()
WHERE id = @id AND firma_id = @firma_id;";
            // A null status is stored as an empty string and surrounding spaces are cut off, so "
            // abgeholt " is written as "abgeholt".
            cmd.Parameters.AddWithValue("@status", (status ?? "").Trim());
            // The parameter is typed as Date and only the date part is passed, so a value with a
            // time of 17:45 is stored as that day alone. geaendert_am comes from the server's UTC
            // clock, not from the client.
            cmd.Parameters.Add("@abholdatum", System.Data.SqlDbType.Date).Value = abholdatum.Date;
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await cmd.ExecuteNonQueryAsync();
        }

        // ── Shipping-Presets ──────────────────────────────────────────────────
        public async Task<List<ShippingPresetEntity>> GetShippingPresetsAsync()
        {
            var ctx = GetCtx();
            var list = new List<ShippingPresetEntity>();
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // Default presets come first, then the rest sorted by name.
            cmd.CommandText = @"
SELECT Id, firma_id, Name, Price, ShippingService, IsDefault, Erstelldatum, Aenderungsdatum
FROM dbo.[ShippingPresets]
WHERE firma_id = @firma_id
ORDER BY IsDefault DESC, Name;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Columns are read by position, so the SELECT list has to keep the order 0 to 7
                // used here. NULLs become "", 0, false or null, and the stored decimal price is
                // turned into a double.
                list.Add(new ShippingPresetEntity
                {
                    Id = r.GetGuid(0),
                    FirmaId = r.GetInt32(1),
                    Name = r.IsDBNull(2) ? "" : r.GetString(2),
                    Price = r.IsDBNull(3) ? 0 : (double)r.GetDecimal(3),
                    ShippingService = r.IsDBNull(4) ? "" : r.GetString(4),
                    IsDefault = !r.IsDBNull(5) && r.GetBoolean(5),
                    Erstelldatum = r.IsDBNull(6) ? null : r.GetDateTime(6),
                    Aenderungsdatum = r.IsDBNull(7) ? null : r.GetDateTime(7),
                });
            }
            return list;
        }

        public async Task SaveShippingPresetsAsync(List<ShippingPresetEntity> presets)
        {
            var ctx = GetCtx();
            // A null list is treated as empty, which still deletes all presets of the firm further
            // down.
            presets ??= new List<ShippingPresetEntity>();
            if (presets.Count > 0)
            {
                // genau ein Default — das erste als Default markierte,
                // sonst das erste Preset der Liste.
                var first = presets.FirstOrDefault(p => p.IsDefault);
                var def = first ?? presets[0];
                // Leaves exactly one default by reference: with A(default), B(default), C only A
                // stays default; with no default A becomes it. An entry with the same non-empty Id
                // as the chosen one is flagged too, while Guid.Empty is left out so that several
                // new entries do not all match a new default.
                foreach (var p in presets) p.IsDefault = ReferenceEquals(p, def) || (p.Id != Guid.Empty && p.Id == def.Id);
            }

            await using var con = _connectionFactory();
            await con.OpenAsync();
            // The delete and all inserts run in one transaction, so a failure in any insert rolls
            // back the delete as well and the old presets stay in place.
            await using var tx = (SqlTransaction)await con.BeginTransactionAsync();
            try
            {
                await using (var del = con.CreateCommand())
                {
                    // SqlClient needs every command on a connection with an open transaction to be
                    // bound to that transaction, or it throws.
                    del.Transaction = tx;
                    del.CommandText = "DELETE FROM dbo.[ShippingPresets] WHERE firma_id = @firma_id;";
                    del.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    await del.ExecuteNonQueryAsync();
                }
                // Rows are inserted in list order, one command per preset.
                foreach (var p in presets)
                {
                    await using var ins = con.CreateCommand();
                    ins.Transaction = tx;
                    ins.CommandText = @"
INSERT INTO dbo.[ShippingPresets]
    (Id, firma_id, Name, Price, ShippingService, IsDefault, Erstelldatum, Aenderungsdatum)
VALUES
    (@Id, @firma_id, @Name, @Price, @ShippingService, @IsDefault, @Erstelldatum, @Aenderungsdatum);";
                    // Missing ids are created on the caller's own objects, so after the call the
                    // list carries the keys that were stored.
                    if (p.Id == Guid.Empty) p.Id = Guid.NewGuid();
                    p.FirmaId = ctx.firma_id;
                    // Rows are deleted and written again, so a creation date survives only if the
                    // caller's object still holds it; the change date is always set to now.
                    p.Erstelldatum ??= DateTime.UtcNow;
                    p.Aenderungsdatum = DateTime.UtcNow;
                    ins.Parameters.AddWithValue("@Id", p.Id);
                    ins.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    ins.Parameters.AddWithValue("@Name", p.Name ?? "");
                    // The double price is cast back to decimal; NaN, infinity or a value outside
                    // the decimal range makes the cast throw, which rolls the whole save back.
                    ins.Parameters.AddWithValue("@Price", (decimal)p.Price);
                    ins.Parameters.AddWithValue("@ShippingService", p.ShippingService ?? "");
                    ins.Parameters.AddWithValue("@IsDefault", p.IsDefault);
                    ins.Parameters.AddWithValue("@Erstelldatum", p.Erstelldatum ?? DateTime.UtcNow);
                    ins.Parameters.AddWithValue("@Aenderungsdatum", p.Aenderungsdatum ?? (object)DBNull.Value);
                    await ins.ExecuteNonQueryAsync();
                }
                await tx.CommitAsync();
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }
        }

        // ── Skonto-Presets ────────────────────────────────────────────────────
        public async Task<List<SkontoPresetEntity>> GetSkontoPresetsAsync()
        {
            var ctx = GetCtx();
            var list = new List<SkontoPresetEntity>();
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // Percent is a reserved word in T-SQL, so it has to be bracketed.
            cmd.CommandText = @"
SELECT Id, firma_id, Name, [Percent], Days, IsDefault, Erstelldatum, Aenderungsdatum
FROM dbo.[SkontoPresets]
WHERE firma_id = @firma_id
ORDER BY IsDefault DESC, [Percent], Days;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(new SkontoPresetEntity
                {
                    Id = r.GetGuid(0),
                    FirmaId = r.GetInt32(1),
                    Name = r.IsDBNull(2) ? "" : r.GetString(2),
                    Percent = r.IsDBNull(3) ? 0m : r.GetDecimal(3),
                    Days = r.IsDBNull(4) ? 0 : r.GetInt32(4),
                    IsDefault = !r.IsDBNull(5) && r.GetBoolean(5),
                    Erstelldatum = r.IsDBNull(6) ? null : r.GetDateTime(6),
                    Aenderungsdatum = r.IsDBNull(7) ? null : r.GetDateTime(7),
                });
            }
            return list;
        }
    }
}
