/*
 * Reads and writes the data attached to a shipment or a carrier: package contents, status history,
 * customs data, carriers and their shipping services. Each method opens its own connection from
 * _connectionFactory and narrows its reads and deletes to the current company from GetCtx, either
 * through a firma_id column or by joining to the owning shipment or carrier. Inserts and updates
 * run SQL plans from _builder, filled from the model and the context, and the scalar an insert
 * returns is written back into the model's Id. Only ErsetzePaketInhaltAsync runs several
 * statements in one transaction, locking and checking the packages before replacing their content.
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
    /// SQL Server-Repository für Paketpositionen, Statushistorie, Zolldaten, <c>carrier</c> und
    /// <c>versand_services</c>. Die Zuordnung der Spalten liefert der gemeinsame <c>SqlModelMapper</c>.
    /// </summary>
    public sealed partial class SqlVersandRepository : IVersandRepository, IVersandKernRepository
    {
        // -------------------- Paketpositionen je Paket --------------------
        // Die Aufrufer liefern die Zuordnung, ersetzt wird der gesamte Inhalt der Pakete einer Sendung.
        // Pakete mit einem Label, das nicht storniert ist, blockieren: ihr gemeldeter Inhalt ist
        // festgeschrieben.
        // ATOMAR (eine Transaktion): halb aktualisiert darf der Eintrag nicht liegen bleiben.
        /// <inheritdoc />
        public async Task ErsetzePaketInhaltAsync(int shipmentId, IReadOnlyList<PaketPosition> zuordnung)
        {
            // The context is read once, and its firma_id scopes every statement in the transaction
            // below.
            var ctx = GetCtx();
            // A null list counts as empty and null entries are dropped, so an empty list clears
            // the content of every package of the shipment.
            var zeilen = (zuordnung ?? Array.Empty<PaketPosition>()).Where(z => z != null).ToList();

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var tx = con.BeginTransaction();  // Mehr-Schritt → bewusst
            try
            {
                // Prüfen in DERSELBEN Transaktion: der Stand, auf dem wir schreiben, darf sich nicht
                // unter uns ändern (UPDLOCK/HOLDLOCK) — sonst könnte zwischen Prüfung und Löschen ein
                // Label entstehen.
                // Welche Pakete der Sendung gehören (und ob sie schon beschriftet sind), kommt aus
                // derselben Abfrage, mit der gesperrt wird — die Prüfungen unten laufen gegen diese Menge,
                // ohne zweite Runde.
                var paketIds = new HashSet<int>();
                // Collects the numbers of labelled packages for the error message. It does not
                // collect their ids.
                var mitLabel = new List<int>();
                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // HOLDLOCK keeps the locks on these package rows until Commit or Rollback.
                    // Because of the join on shipments, a shipment of another company returns no
                    // rows. paketIds then stays empty, and any given row fails the check further
                    // down.
                    cmd.CommandText = @"
SELECT p.id, p.paket_nr, p.tracking_nummer, p.label_storniert
FROM dbo.[pakete] p WITH (UPDLOCK, HOLDLOCK)
INNER JOIN dbo.[shipments] s ON s.id = p.shipment_id
WHERE p.shipment_id = @sid AND s.firma_id = @firma_id;";
                    cmd.Parameters.AddWithValue("@sid", shipmentId);
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    using var r = await cmd.ExecuteReaderAsync();
                    while (await r.ReadAsync())
                    {
                        paketIds.Add(r.GetInt32(0));
                        // A package counts as labelled when its tracking number is not blank and
                        // label_storniert is not true. A NULL in label_storniert counts as not
                        // cancelled.
                        var tracking = r.IsDBNull(2) ? null : r.GetValue(2)?.ToString();
                        var storniert = !r.IsDBNull(3) && Convert.ToBoolean(r.GetValue(3));
                        if (!string.IsNullOrWhiteSpace(tracking) && !storniert)
                        {
                            // The message shows paket_nr and falls back to the row id when
                            // paket_nr is NULL. Example: if packages 3 and 1 are labelled, the
                            // message starts with "Paket 1, 3".
                            mitLabel.Add(r.IsDBNull(1) ? r.GetInt32(0) : Convert.ToInt32(r.GetValue(1)));
                        }
                    }
                }

                if (mitLabel.Count > 0)
                {
                    // The throw happens inside the try, so the catch rolls back and releases the
                    // locks before the exception reaches the caller.
                    throw new InvalidOperationException(
                        $"Paket {string.Join(", ", mitLabel.OrderBy(n => n))} hat schon ein Label — der gemeldete Inhalt ist " +
                        $"damit festgeschrieben. Erst die Labels stornieren, dann den Inhalt neu zuordnen.");
                }

                // Positions of the same shipment, read in the same transaction. These are the only
                // valid values for ShipmentPositionId.
                var positionIds = new HashSet<int>();
                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"
SELECT sp.id
FROM dbo.[shipment_positionen] sp
INNER JOIN dbo.[shipments] s ON s.id = sp.shipment_id
WHERE sp.shipment_id = @sid AND s.firma_id = @firma_id;";
                    cmd.Parameters.AddWithValue("@sid", shipmentId);
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    using var r = await cmd.ExecuteReaderAsync();
                    while (await r.ReadAsync()) positionIds.Add(r.GetInt32(0));
                }

                // Each row must name a package and a position of this shipment and have a quantity
                // above zero. Example: one row with Menge 0 rejects the whole list before anything
                // is deleted.
                if (zeilen.Any(z => !paketIds.Contains(z.PaketId)
                                    || !positionIds.Contains(z.ShipmentPositionId)
                                    || !(z.Menge > 0)))
                {
                    throw new InvalidOperationException("Die Zuordnung nennt ein Paket oder eine Position, die nicht zu dieser Sendung gehört.");
                }

                // paket_positionen hängt ohne eigene Firmenspalte am Paket — nur Pakete derselben
                // Sendung werden geleert.
                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Deletes the old content of every package of the shipment, including packages
                    // the new list does not name.
                    cmd.CommandText = @"
DELETE pp
FROM dbo.[paket_positionen] pp
INNER JOIN dbo.[pakete] p ON p.id = pp.paket_id
INNER JOIN dbo.[shipments] s ON s.id = p.shipment_id
WHERE p.shipment_id = @sid AND s.firma_id = @firma_id;";
                    cmd.Parameters.AddWithValue("@sid", shipmentId);
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    await cmd.ExecuteNonQueryAsync();
                }

                if (zeilen.Count > 0)
                {
                    // The insert plan is built once, inside the transaction, and reused for each
                    // row. Each row gets its own command bound to tx.
                    var plan = await _builder.BuildInsertAsync<PaketPosition>(con, TblPaketPos, tx, null);
                    foreach (var zeile in zeilen)
                    {
                        using var cmd = con.CreateCommand();
                        cmd.Transaction = tx;
                        cmd.CommandText = plan.Sql;
                        plan.FillParams(cmd, zeile, ctx);
                        var id = await cmd.ExecuteScalarAsync();
                        // Each Id is written into the caller's object as soon as its insert runs,
                        // before the commit.
                        SqlModelMapper.TrySet(zeile, "Id", Convert.ToInt32(id));
                    }
                }

                // The commit comes only after the delete and every insert have succeeded, so
                // readers never see an emptied package that is missing its new rows.
                tx.Commit();
            }
            catch
            {
                // Rolls back on any failure, including the validation errors above. The bare throw
                // then passes on the original exception.
                tx.Rollback();
                throw;
            }
        }

        // -------------------- Statushistorie --------------------

        /// <inheritdoc />
        public async Task<List<ShipmentStatusHistorie>> GetStatusHistorieByShipmentIdsAsync(IReadOnlyCollection<int> shipmentIds)
        {
            var list = new List<ShipmentStatusHistorie>();
            // Ids of zero or below and duplicates are dropped. An empty result returns an empty
            // list without opening a connection.
            var eindeutig = (shipmentIds ?? Array.Empty<int>()).Where(id => id > 0).Distinct().ToList();
            if (eindeutig.Count == 0) return list;
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();
            // Sends 500 ids per query. Example: 1200 ids become three queries of 500, 500 and 200,
            // which keeps each command well under SQL Server's limit of 2100 parameters.
            foreach (var stueck in eindeutig.Chunk(500))
            {
                using var cmd = con.CreateCommand();
                // The IN list is made from the values Platzhalter returns for this command and
                // chunk, joined by commas. The company filter comes from the join on shipments.
                cmd.CommandText = "SELECT h.* FROM dbo.[shipment_status_historie] h INNER JOIN dbo.[shipments] s ON s.id = h.shipment_id WHERE s.firma_id = @firma_id AND h.shipment_id IN (" + string.Join(",", Platzhalter(cmd, stueck)) + ");";
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<ShipmentStatusHistorie>(r));
            }
            // Sorting happens in memory because results are otherwise appended chunk by chunk. Id
            // breaks ties between equal timestamps.
            return list.OrderBy(h => h.Zeitstempel).ThenBy(h => h.Id).ToList();
        }

        /// <inheritdoc />
        public async Task<List<ShipmentStatusHistorie>> GetStatusHistorieAsync(int shipmentId)
        {
            var ctx = GetCtx();
            var list = new List<ShipmentStatusHistorie>();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Sorted by zeitstempel alone, so rows with the same timestamp have no fixed order,
            // unlike in the batch method above.
            cmd.CommandText = @"
SELECT h.* FROM dbo.[shipment_status_historie] h
INNER JOIN dbo.[shipments] s ON s.id = h.shipment_id
WHERE h.shipment_id = @sid AND s.firma_id = @firma_id
ORDER BY h.zeitstempel;";
            cmd.Parameters.AddWithValue("@sid", shipmentId);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<ShipmentStatusHistorie>(r));
            return list;
        }

        /// <inheritdoc />
        public async Task DeleteStatusHistorieByShipmentIdAsync(int shipmentId)
        {
            // Ids of zero or below return at once, without opening a connection.
            if (shipmentId <= 0) return;
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Die Firma kommt aus der Sendung: nur Historie eigener Sendungen wird gelöscht.
            cmd.CommandText = @"
DELETE h
FROM dbo.[shipment_status_historie] h
INNER JOIN dbo.[shipments] s ON s.id = h.shipment_id
WHERE h.shipment_id = @sid AND s.firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@sid", shipmentId);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            // The affected row count is not checked. An unknown shipment or one of another company
            // deletes nothing and raises no error.
            await cmd.ExecuteNonQueryAsync();
        }

        /// <inheritdoc />
        public async Task<ShipmentStatusHistorie> AddStatusHistorieAsync(ShipmentStatusHistorie eintrag)
        {
            if (eintrag == null) throw new ArgumentNullException(nameof(eintrag));
            var ctx = GetCtx();
            // Overwrites any user id the caller set.
            eintrag.BenutzerId = ctx.UserId; // HYGIENE: serverseitiger Benutzer-Kontext

            // Ownership is checked by GetShipmentByIdAsync on its own connection. A null result
            // means the shipment was not found for this company.
            if (await GetShipmentByIdAsync(eintrag.ShipmentId) == null)
                throw new InvalidOperationException("Die Sendung gehört nicht zu dieser Firma.");

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Runs without a transaction, so the ownership check and the insert are separate
            // steps.
            var plan = await _builder.BuildInsertAsync<ShipmentStatusHistorie>(con, TblHistorie, null, null);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx);
            var id = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(eintrag, "Id", Convert.ToInt32(id));
            return eintrag;
        }

        // -------------------- Zolldaten --------------------

        /// <inheritdoc />
        public async Task<ShipmentZolldaten?> GetZolldatenAsync(int shipmentId)
        {
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 z.* FROM dbo.[shipment_zolldaten] z
INNER JOIN dbo.[shipments] s ON s.id = z.shipment_id
WHERE z.shipment_id = @sid AND s.firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@sid", shipmentId);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            using var r = await cmd.ExecuteReaderAsync();
            // HYGIENE: keine Abfrage über die komplette Tabelle.
            return await r.ReadAsync() ? SqlModelMapper.Map<ShipmentZolldaten>(r) : null;
        }

        /// <inheritdoc />
        public async Task<ShipmentZolldaten> UpsertZolldatenAsync(ShipmentZolldaten daten)
        {
            if (daten == null) throw new ArgumentNullException(nameof(daten));
            // The company-scoped lookup decides between insert and update. The lookup and the
            // write use separate connections and no transaction.
            var existing = await GetZolldatenAsync(daten.ShipmentId);

            using var con = _connectionFactory();
            await con.OpenAsync();

            if (existing == null)
            {
                var plan = await _builder.BuildInsertAsync<ShipmentZolldaten>(con, TblZoll, null, null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, daten, GetCtx());
                var id = await cmd.ExecuteScalarAsync();
                SqlModelMapper.TrySet(daten, "Id", Convert.ToInt32(id));
            }
            else
            {
                // Vorhandene Zeile ändern, keine zweite pro Sendung.
                daten.Id = existing.Id;
                // The update plan is built with the column names id and firma_id. daten.Id, copied
                // from the existing row, is passed as the key value.
                var plan = await _builder.BuildUpdateAsync<ShipmentZolldaten>(con, TblZoll, "id", "firma_id", null, null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, daten, GetCtx(), daten.Id);
                await cmd.ExecuteNonQueryAsync();
            }
            return daten;
        }

        // -------------------- Carrier --------------------

        /// <inheritdoc />
        public async Task<List<Carrier>> GetCarriersAsync()
        {
            // Returns only the current company's carriers, sorted by name.
            var ctx = GetCtx();
            var list = new List<Carrier>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.[carrier]
WHERE firma_id = @firma_id
ORDER BY name;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<Carrier>(r));
            return list;
        }

        /// <inheritdoc />
        public async Task<Carrier?> GetCarrierByIdAsync(int id)
        {
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Ein Carrier ohne Firmenfilter holen hieße fremde Firmen sehen.
            cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.[carrier]
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<Carrier>(r) : null;
        }

        /// <inheritdoc />
        public async Task<Carrier> AddCarrierAsync(Carrier carrier)
        {
            if (carrier == null) throw new ArgumentNullException(nameof(carrier));
            var ctx = GetCtx();
            // The company always comes from the context, and whatever the caller set is
            // overwritten.
            carrier.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<Carrier>(con, TblCarrier, null, null);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, carrier, ctx);
            var id = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(carrier, "Id", Convert.ToInt32(id));
            return carrier;
        }

        /// <inheritdoc />
        public async Task<Carrier> UpdateCarrierAsync(Carrier carrier)
        {
            if (carrier == null) throw new ArgumentNullException(nameof(carrier));
            var ctx = GetCtx();
            carrier.FirmaId = ctx.firma_id; // nie vom Aufrufer fälschbar

            using var con = _connectionFactory();
            await con.OpenAsync();
            // The plan gets the column names id and firma_id, and carrier.Id is the key value.
            // FirmaId was already forced to the context's company above.
            var plan = await _builder.BuildUpdateAsync<Carrier>(con, TblCarrier, "id", "firma_id", null, null);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, carrier, ctx, carrier.Id);
            // The affected row count is not checked, so an unknown id returns the passed object
            // without any error.
            await cmd.ExecuteNonQueryAsync();
            return carrier;
        }

        /// <inheritdoc />
        public async Task DeleteCarrierAsync(int id)
        {
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // The delete only removes the carrier row of the current company. This code deletes
            // none of the carrier's versand_services.
            cmd.CommandText = @"
DELETE FROM dbo.[carrier]
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await cmd.ExecuteNonQueryAsync();
        }

        // -------------------- versand_services --------------------

        /// <inheritdoc />
        public async Task<List<VersandServiceModel>> GetVersandServicesAsync(int carrierId)
        {
            var ctx = GetCtx();
            var list = new List<VersandServiceModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Services have their company only through their carrier, hence the join. Sorted by
            // sort_order, then name.
            cmd.CommandText = @"
SELECT vs.* FROM dbo.[versand_services] vs
INNER JOIN dbo.[carrier] c ON c.id = vs.carrier_id
WHERE vs.carrier_id = @cid AND c.firma_id = @firma_id
ORDER BY vs.sort_order, vs.name;";
            cmd.Parameters.AddWithValue("@cid", carrierId);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<VersandServiceModel>(r));
            return list;
        }

        /// <inheritdoc />
        public async Task<VersandServiceModel> AddVersandServiceAsync(VersandServiceModel service)
        {
            if (service == null) throw new ArgumentNullException(nameof(service));
            // The carrier is looked up with the company filter on its own connection before the
            // insert. Null means the carrier is unknown or belongs to another company.
            if (await GetCarrierByIdAsync(service.CarrierId) == null)
                throw new InvalidOperationException("Der Carrier gehört nicht zu dieser Firma.");

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<VersandServiceModel>(con, TblService, null, null);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            // GetCtx is called again here for the parameter values of the insert.
            plan.FillParams(cmd, service, GetCtx());
            var id = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(service, "Id", Convert.ToInt32(id));
            return service;
        }

        /// <inheritdoc />
        public async Task<VersandServiceModel> UpdateVersandServiceAsync(VersandServiceModel service)
        {
            if (service == null) throw new ArgumentNullException(nameof(service));

            using var con = _connectionFactory();
            await con.OpenAsync();
            // Built with the same id and firma_id column names as the carrier update, with
            // service.Id as the key value. The row count is not checked.
            var plan = await _builder.BuildUpdateAsync<VersandServiceModel>(con, TblService, "id", "firma_id", null, null);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, service, GetCtx(), service.Id);
            await cmd.ExecuteNonQueryAsync();
            return service;
        }
    }
}
