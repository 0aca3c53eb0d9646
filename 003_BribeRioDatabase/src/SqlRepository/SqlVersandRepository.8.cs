/*
 * Reads and writes shipping data in a SQL Server database, scoped to one company at a time. It
 * covers shipments with their document links, positions, parcels, parcel positions, status history
 * and customs data, plus carriers, services, sender profiles, packaging templates, rules, print
 * settings, returns, tariff entries, pickup orders and three preset lists. Each public method
 * opens connections from the injected factory and disposes them before returning, so no connection
 * or transaction outlives a call. GetCtx turns the injected company and user providers into a
 * context that is bound into WHERE clauses and handed to the builder's parameter filler. Generic
 * inserts and updates run SqlAutoCommandBuilder plans and results are read back through
 * SqlModelMapper. The preset lists are instead read by column ordinal and saved by deleting and
 * reinserting all of a company's rows inside one transaction.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Versand;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Stateless apart from the three injected delegates and the command builder, so one instance
    /// can serve repeated calls; the company and user are re-read from the providers on every
    /// operation rather than cached.
    /// </summary>
    public sealed class SqlVersandRepository : IVersandRepository
    {
        /// <summary>
        /// Invoked once per operation, and sometimes twice when a method first checks ownership
        /// through another read. Every caller opens the returned connection and disposes it, so the
        /// factory has to hand out a fresh, unopened connection each time; returning a shared or
        /// already opened one would make OpenAsync throw or close it under another caller.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Read on every call, through GetCtx and directly in GetPaketByTrackingAsync, so switching
        /// the active company takes effect on the next repository call without rebuilding the
        /// repository.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// A null or Guid.Empty result makes GetCtx throw, which blocks every method that calls
        /// GetCtx, including inserts that only pass the context to FillParams.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;

        #region Tabellen (exakte DB-Tabellennamen)
        /// <summary>
        /// Table names are concatenated into the SQL text inside square brackets, because
        /// identifiers cannot be bound as parameters. Editing a value here changes every query that
        /// uses the constant, but the cascade in DeleteShipmentAsync spells its table names out
        /// literally and would not follow such a rename.
        /// </summary>
        private const string TblShipment = "shipments";
        private const string TblShipmentDok = "shipment_dokumente";
        private const string TblPosition = "shipment_positionen";
        private const string TblPaket = "pakete";
        private const string TblPaketPos = "paket_positionen";
        private const string TblHistorie = "shipment_status_historie";
        private const string TblZoll = "shipment_zolldaten";
        private const string TblCarrier = "carrier";
        private const string TblService = "versand_services";
        private const string TblAbsender = "absender_profile";
        private const string TblVerpackung = "verpackungsvorlagen";
        private const string TblRegel = "versand_regeln";
        private const string TblDruck = "druck_einstellungen";
        private const string TblRetour = "retour_shipments";
        private const string TblRetourPos = "retour_positionen";
        private const string TblTarif = "carrier_tarif_eintraege";
        private const string TblPickup = "pickup_auftraege";

        // Vorlagen — Tabellen in PascalCase.
        private const string TblShippingPreset = "ShippingPresets";
        /// <summary>
        /// The three preset tables are accessed with hand-written column lists and ordinal reads
        /// instead of the builder and mapper, so their column names and order are fixed in the SQL
        /// strings below.
        /// </summary>
        private const string TblSkontoPreset = "SkontoPresets";
        private const string TblRabattStaffel = "RabattStaffeln";
        #endregion

        /// <summary>
        /// One builder instance for the lifetime of the repository; each generic insert or update
        /// asks it for a plan against the currently open connection, then copies plan.Sql into a
        /// new command and lets plan.FillParams bind values from the model and the context.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        /// <summary>
        /// Rejects a null for any of the three delegates immediately with ArgumentNullException, so
        /// later failures about company or user come only from what the delegates return at call
        /// time, never from a missing delegate.
        /// </summary>
        public SqlVersandRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider,
                                    Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Calls both providers on every invocation and packages the results. Example: company 7
        /// with user Guid.Empty throws InvalidOperationException; company 7 with a real user id
        /// yields a context of (7, that id). The company id itself is not range-checked, so 0 or a
        /// negative value passes through unchanged.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            int firmaId = _firmaIdProvider();
            Guid? uid = _userIdProvider();
            // Null and Guid.Empty are treated the same: either one means no user is set and the
            // operation is refused before any connection is opened.
            if (!uid.HasValue || uid.Value == Guid.Empty)
            {
                // Kein stiller Notausstieg (FAIL-FAST):
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");
            }
            // The context is a fresh value per call; methods that call GetCtx several times (for
            // example inside FillParams arguments) read the providers again each time.
            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, uid.Value);
        }

        // ==== SHIPMENTS ====
        public async Task<ObservableCollection<Shipment>> GetShipmentsAsync()
        {
            // The context is taken before the connection is opened, so a missing user id fails
            // without any database round trip, even though this read only uses the company id.
            var ctx = GetCtx();
            var list = new List<Shipment>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                // Newest shipments first; rows of other companies are excluded by the firma_id
                // filter.
                cmd.CommandText = @"
SELECT * FROM dbo.[" + TblShipment + @"]
WHERE firma_id = @firma_id
ORDER BY erstellt_am DESC;";
                // The company id is bound as a parameter while only the constant table name is
                // concatenated into the text.
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    // Each row is turned into a Shipment by SqlModelMapper, column by column from
                    // the current reader position.
                    list.Add(SqlModelMapper.Map<Shipment>(r));
                }
            }
            // Unlike the other list readers this one returns an ObservableCollection, copied from
            // the buffered list after the reader and connection are closed.
            return new ObservableCollection<Shipment>(list);
        }

        /// <summary>
        /// Returns null both when the id does not exist and when it belongs to another company,
        /// because the company filter is part of the WHERE clause; AddStatusHistorieAsync relies on
        /// that to check ownership.
        /// </summary>
        public async Task<Shipment> GetShipmentByIdAsync(int id)
        {
            var ctx = GetCtx();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.[" + TblShipment + @"]
WHERE id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    return SqlModelMapper.Map<Shipment>(r);
                }
            }
            // Reached when the reader had no row; the using block has already closed the
            // connection.
            return null;
        }

        /// <summary>
        /// Filters by the integer status value as stored; callers pass the numeric form, e.g. 0 for
        /// Entwurf or 10 for Offen as noted in DeleteShipmentAsync.
        /// </summary>
        public async Task<List<Shipment>> GetShipmentsByStatusAsync(int status)
        {
            var ctx = GetCtx();
            var list = new List<Shipment>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT * FROM dbo.[" + TblShipment + @"]
WHERE firma_id = @firma_id AND status = @status
ORDER BY erstellt_am DESC;";
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                cmd.Parameters.AddWithValue("@status", status);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(SqlModelMapper.Map<Shipment>(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Finds shipments through the link table: a shipment is returned when at least one of its
        /// link rows points at the given document id, within the current company.
        /// </summary>
        public async Task<List<Shipment>> GetShipmentsByDokumentIdAsync(int dokumentId)
        {
            var ctx = GetCtx();
            var list = new List<Shipment>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT s.* FROM dbo.[" + TblShipment + @"] s
INNER JOIN dbo.[" + TblShipmentDok + @"] sd ON sd.shipment_id = s.id
WHERE s.firma_id = @firma_id AND sd.dokument_id = @dok_id
ORDER BY s.erstellt_am DESC;";
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                cmd.Parameters.AddWithValue("@dok_id", dokumentId);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(SqlModelMapper.Map<Shipment>(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Combines two ways a shipment can belong to a customer: through a linked document whose
        /// KundeId matches, or through the customer number stored on the shipment itself.
        /// </summary>
        public async Task<List<Shipment>> GetShipmentsByKundeIdAsync(int kundeId, string kundenNr)
        {
            var ctx = GetCtx();
            var list = new List<Shipment>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                // The UNION removes rows that both branches return, so a shipment linked to the
                // customer's document and carrying the customer number appears once. The ORDER BY
                // applies to the combined result. The second branch only matches when the number
                // is neither NULL nor empty: with kundenNr = "" only document-linked shipments
                // come back.
                cmd.CommandText = @"
SELECT s.* FROM dbo.[" + TblShipment + @"] s
INNER JOIN dbo.[" + TblShipmentDok + @"] sd ON sd.shipment_id = s.id
INNER JOIN dbo.[Dokumente] d ON d.id = sd.dokument_id AND d.firma_id = s.firma_id
WHERE s.firma_id = @firma_id AND d.KundeId = @kundeId
UNION
SELECT s.* FROM dbo.[" + TblShipment + @"] s
WHERE s.firma_id = @firma_id
  AND @kundenNr IS NOT NULL AND @kundenNr <> N''
  AND s.referenz_kunden_nr = @kundenNr
ORDER BY erstellt_am DESC;";
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                cmd.Parameters.AddWithValue("@kundeId", kundeId);
                // A C# null has to become DBNull.Value; a parameter whose value is null is not
                // sent at all and the command would fail, whereas DBNull lets the IS NOT NULL
                // guard in the second branch switch it off.
                cmd.Parameters.AddWithValue("@kundenNr", (object?)kundenNr ?? DBNull.Value);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(SqlModelMapper.Map<Shipment>(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Inserts one shipment and returns the same object with its new Id set; the caller's
        /// instance is mutated, not copied.
        /// </summary>
        public async Task<Shipment> AddShipmentAsync(Shipment shipment)
        {
            if (shipment == null) throw new ArgumentNullException(nameof(shipment));
            var ctx = GetCtx();
            // Company and user are overwritten from the context before the insert, so values the
            // caller put into FirmaId or UserId are ignored.
            shipment.FirmaId = ctx.firma_id;
            shipment.UserId = ctx.UserId;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                // The plan is built against the open connection on every call; the last argument
                // is passed as null here and in every other insert.
                var plan = await _builder.BuildInsertAsync<Shipment>(con, TblShipment, null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, shipment, ctx);
                // The plan's SQL returns the new row id as a scalar, which is why
                // ExecuteScalarAsync is used instead of ExecuteNonQueryAsync.
                var res = await cmd.ExecuteScalarAsync();
                // The id is written back through TrySet by property name. Convert.ToInt32 turns a
                // null scalar into 0, and a DBNull result throws InvalidCastException after the
                // row was already written.
                SqlModelMapper.TrySet(shipment, "Id", Convert.ToInt32(res));
            }
            return shipment;
        }

        /// <summary>
        /// Writes all builder-mapped columns of the shipment by its Id; the caller's object is
        /// returned with FirmaId and GeaendertAm updated in place.
        /// </summary>
        public async Task<Shipment> UpdateShipmentAsync(Shipment shipment)
        {
            if (shipment == null) throw new ArgumentNullException(nameof(shipment));
            var ctx = GetCtx();
            shipment.FirmaId = ctx.firma_id;
            // The change time uses local DateTime.Now, whereas the preset saves further down stamp
            // their dates with DateTime.UtcNow.
            shipment.GeaendertAm = DateTime.Now;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                // The plan is requested with "id" as key column and "firma_id" as a second column
                // name; the key value itself is supplied at fill time as shipment.Id.
                var plan = await _builder.BuildUpdateAsync<Shipment>(con, TblShipment, "id", "firma_id", null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, shipment, ctx, shipment.Id);
                await cmd.ExecuteNonQueryAsync();
            }
            return shipment;
        }

        /// <summary>
        /// Löscht eine Sendung samt all ihrer Unter-Datensätze — aber nur im Status
        /// 'Entwurf' oder 'Offen'. Ein Sicherheitsnetz weist andere Status ab.
        /// Reihenfolge der DELETEs respektiert Reihenfolge ohne ON DELETE CASCADE: erst
        /// Kinder/Enkel, zuletzt Parent (paket_positionen → pakete → dokumente/positionen/
        /// historie/zoll → retour → shipments).
        /// </summary>
        public async Task DeleteShipmentAsync(int id)
        {
            // The context is needed for the company filter in both the status check and the final
            // shipments delete.
            var ctx = GetCtx();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                // A local transaction wraps the status check and all deletes, so either every
                // child row and the shipment disappear together or none of them do.
                using var tx = con.BeginTransaction();
                try
                {
                    // ---- Sicherheitsnetz: Status MUSS "Entwurf" oder "Offen" sein ----
                    using (var statusCmd = con.CreateCommand())
                    {
                        // Every command on this connection must be enlisted in the open
                        // transaction; SqlClient rejects executing a command on a connection with
                        // a pending local transaction when its Transaction property is not set.
                        statusCmd.Transaction = tx;
                        statusCmd.CommandText = @"
SELECT TOP 1 status
FROM dbo.[" + TblShipment + @"]
WHERE id = @id AND firma_id = @firma_id;";
                        statusCmd.Parameters.AddWithValue("@id", id);
                        statusCmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                        // ExecuteScalarAsync returns null when no row matches, i.e. the id is
                        // unknown or belongs to another company.
                        var statusObj = await statusCmd.ExecuteScalarAsync();
                        if (statusObj == null || statusObj == DBNull.Value)
                        {
                            // Rolled back explicitly because the early return leaves the try block
                            // without reaching Commit or the catch.
                            tx.Rollback();
                            return; // Sendung existiert für diese Firma nicht — idempotent: nichts zu tun.
                        }
                        // The stored status is compared numerically against the enum values; any
                        // other value, such as a shipped or delivered state, falls through to the
                        // exception below.
                        int status = Convert.ToInt32(statusObj);
                        // 0 = Entwurf, 10 = Offen.
                        if (status != (int)ShippingStatus.Entwurf && status != (int)ShippingStatus.Offen)
                        {
                            // Thrown inside the try, so the catch below rolls the transaction back
                            // before the exception reaches the caller; nothing has been deleted at
                            // this point.
                            throw new InvalidOperationException(
                                "Nur Sendungen im Status 'Entwurf' oder 'Offen' können gelöscht werden.");
                        }
                    }

                    using (var cmd = con.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // Runs as one batch in dependency order: parcel positions before parcels,
                        // then positions, document links, history and customs data, then return
                        // positions before their returns, and the shipment last. The child deletes
                        // filter only by shipment id; ownership was confirmed by the status check
                        // in the same transaction, and only the final delete repeats the company
                        // filter.
                        cmd.CommandText = @"
DELETE pp
FROM dbo.[paket_positionen] pp
INNER JOIN dbo.[pakete] p ON p.id = pp.paket_id
WHERE p.shipment_id = @id;

DELETE FROM dbo.[pakete]
WHERE shipment_id = @id;

DELETE FROM dbo.[shipment_positionen]
WHERE shipment_id = @id;

DELETE FROM dbo.[shipment_dokumente]
WHERE shipment_id = @id;

DELETE FROM dbo.[shipment_status_historie]
WHERE shipment_id = @id;

DELETE FROM dbo.[shipment_zolldaten]
WHERE shipment_id = @id;

DELETE FROM dbo.[retour_positionen]
WHERE retour_shipment_id IN (
    SELECT id FROM dbo.[retour_shipments] WHERE original_shipment_id = @id
);

DELETE FROM dbo.[retour_shipments]
WHERE original_shipment_id = @id;

DELETE FROM dbo.[shipments]
WHERE id = @id AND firma_id = @firma_id;";
                        // Both parameters are shared by all statements of the batch; @firma_id is
                        // only referenced by the last one.
                        cmd.Parameters.AddWithValue("@id", id);
                        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                        await cmd.ExecuteNonQueryAsync();
                    }
                    // Commit happens only after the whole batch succeeded; a failure in any
                    // statement lands in the catch.
                    tx.Commit();
                }
                catch
                {
                    // Rolls back and rethrows the original exception unchanged, so callers see the
                    // SQL or status error rather than a wrapped one.
                    tx.Rollback();
                    throw;
                }
            }
        }

        // ==== SHIPMENT_DOKUMENTE ====
        public async Task<List<ShipmentDokument>> GetShipmentDokumenteByShipmentIdsAsync(IReadOnlyCollection<int> shipmentIds)
        {
            var list = new List<ShipmentDokument>();
            // Normalises the input: null becomes empty, ids of zero or below are dropped and
            // duplicates removed. Example: [5, 5, 0, -2, 9] becomes [5, 9]; an input that reduces
            // to nothing returns an empty list without opening a connection.
            var eindeutig = (shipmentIds ?? Array.Empty<int>()).Where(id => id > 0).Distinct().ToList();
            if (eindeutig.Count == 0) return list;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                // Splits the ids into blocks of at most 500 so each command stays well below SQL
                // Server's limit of 2100 parameters per request. Example: 1200 ids give blocks of
                // 500, 500 and 200, i.e. three queries on the same connection.
                foreach (var block in eindeutig.Chunk(500))
                {
                    // A new command per block; the reader below is declared inside the loop body,
                    // so it is disposed before the next block executes, which matters because a
                    // connection without multiple active result sets allows only one open reader.
                    using var cmd = con.CreateCommand();
                    var platzhalter = new List<string>();
                    for (int i = 0; i < block.Length; i++)
                    {
                        // Placeholder names restart at @sid0 for every block because each block
                        // has its own command; the same naming is done by the Platzhalter helper
                        // used by the parcel and history batch readers.
                        var pName = "@sid" + i as string;
                        platzhalter.Add(pName!);
                        cmd.Parameters.AddWithValue(pName!, block[i]);
                    }
                    // Only the generated placeholder names are concatenated into the IN list; the
                    // id values themselves are bound as parameters.
                    cmd.CommandText = "SELECT * FROM dbo.[" + TblShipmentDok + "] WHERE shipment_id IN (" + string.Join(",", platzhalter) + ");";
                    using var r = await cmd.ExecuteReaderAsync();
                    while (await r.ReadAsync())
                    {
                        list.Add(SqlModelMapper.Map<ShipmentDokument>(r));
                    }
                }
            }
            // Rows are returned in the order the blocks and the server produced them; unlike the
            // parcel and history batch readers no in-memory sort is applied.
            return list;
        }

        /// <summary>
        /// Reads every link row for one shipment by its id alone; no GetCtx call is made, so this
        /// works without a user id being set.
        /// </summary>
        public async Task<List<ShipmentDokument>> GetShipmentDokumenteAsync(int shipmentId)
        {
            var list = new List<ShipmentDokument>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT * FROM dbo.[" + TblShipmentDok + @"]
WHERE shipment_id = @sid;";
                cmd.Parameters.AddWithValue("@sid", shipmentId);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(SqlModelMapper.Map<ShipmentDokument>(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Stores one shipment-to-document link and writes its new id back into the given object.
        /// </summary>
        public async Task<ShipmentDokument> AddShipmentDokumentAsync(ShipmentDokument link)
        {
            if (link == null) throw new ArgumentNullException(nameof(link));
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildInsertAsync<ShipmentDokument>(con, TblShipmentDok, null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                // GetCtx is evaluated here, after the connection is opened and the plan built, so
                // a missing user id surfaces only at this point.
                plan.FillParams(cmd, link, GetCtx());
                var res = await cmd.ExecuteScalarAsync();
                SqlModelMapper.TrySet(link, "Id", Convert.ToInt32(res));
            }
            return link;
        }

        /// <summary>
        /// Deletes a single link row by its own id, not by shipment or document.
        /// </summary>
        public async Task DeleteShipmentDokumentAsync(int id)
        {
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"DELETE FROM dbo.[" + TblShipmentDok + @"] WHERE id = @id;";
                cmd.Parameters.AddWithValue("@id", id);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        // ==== SHIPMENT_POSITIONEN ====
        public async Task<List<ShipmentPosition>> GetShipmentPositionenAsync(int shipmentId)
        {
            var list = new List<ShipmentPosition>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT * FROM dbo.[" + TblPosition + @"]
WHERE shipment_id = @sid
ORDER BY id;";
                cmd.Parameters.AddWithValue("@sid", shipmentId);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(SqlModelMapper.Map<ShipmentPosition>(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Inserts a shipment position; the position object is mutated with its new Id and
        /// returned.
        /// </summary>
        public async Task<ShipmentPosition> AddShipmentPositionAsync(ShipmentPosition position)
        {
            if (position == null) throw new ArgumentNullException(nameof(position));
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildInsertAsync<ShipmentPosition>(con, TblPosition, null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, position, GetCtx());
                var res = await cmd.ExecuteScalarAsync();
                SqlModelMapper.TrySet(position, "Id", Convert.ToInt32(res));
            }
            return position;
        }

        /// <summary>
        /// Updates a position through the generic plan keyed on "id", with the key value taken from
        /// position.Id.
        /// </summary>
        public async Task<ShipmentPosition> UpdateShipmentPositionAsync(ShipmentPosition position)
        {
            if (position == null) throw new ArgumentNullException(nameof(position));
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildUpdateAsync<ShipmentPosition>(con, TblPosition, "id", "firma_id", null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, position, GetCtx(), position.Id);
                await cmd.ExecuteNonQueryAsync();
            }
            return position;
        }

        /// <summary>
        /// Removes one position by id; parcel positions that refer to it are not touched by this
        /// statement.
        /// </summary>
        public async Task DeleteShipmentPositionAsync(int id)
        {
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"DELETE FROM dbo.[" + TblPosition + @"] WHERE id = @id;";
                cmd.Parameters.AddWithValue("@id", id);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        // ==== PAKETE ====
        public async Task<List<Paket>> GetPaketeByShipmentIdsAsync(IReadOnlyCollection<int> shipmentIds)
        {
            var list = new List<Paket>();
            var eindeutig = (shipmentIds ?? Array.Empty<int>()).Where(id => id > 0).Distinct().ToList();
            if (eindeutig.Count == 0) return list;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                foreach (var block in eindeutig.Chunk(500))
                {
                    using var cmd = con.CreateCommand();
                    // Platzhalter adds @sid0…@sidN-1 to this command and returns their names,
                    // which are joined into the IN list in the same statement.
                    cmd.CommandText = "SELECT * FROM dbo.[" + TblPaket + "] WHERE shipment_id IN (" + string.Join(",", Platzhalter(cmd, block)) + ");";
                    using var r = await cmd.ExecuteReaderAsync();
                    while (await r.ReadAsync())
                    {
                        list.Add(SqlModelMapper.Map<Paket>(r));
                    }
                }
            }
            // Sorted in memory because results arrive block by block. Example: parcels (shipment
            // 9, nr 1), (shipment 5, nr 2), (shipment 5, nr 1) come out as (5,1), (5,2), (9,1); Id
            // breaks ties between equal parcel numbers.
            return list.OrderBy(p => p.ShipmentId).ThenBy(p => p.PaketNr).ThenBy(p => p.Id).ToList();
        }

        private static List<string> Platzhalter(SqlCommand cmd, int[] block)
        {
            var platzhalter = new List<string>(block.Length);
            for (int i = 0; i < block.Length; i++)
            {
                var pName = "@sid" + i as string;
                platzhalter.Add(pName!);
                cmd.Parameters.AddWithValue(pName!, block[i]);
            }
            return platzhalter;
        }

        /// <summary>
        /// Parcels of a single shipment, ordered by parcel number.
        /// </summary>
        public async Task<List<Paket>> GetPaketeAsync(int shipmentId)
        {
            var list = new List<Paket>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT * FROM dbo.[" + TblPaket + @"]
WHERE shipment_id = @sid
ORDER BY paket_nr;";
                cmd.Parameters.AddWithValue("@sid", shipmentId);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(SqlModelMapper.Map<Paket>(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Looks a parcel up by tracking number within the current company; the join to shipments
        /// is needed because the company filter lives on the shipment row.
        /// </summary>
        public async Task<Paket> GetPaketByTrackingAsync(string trackingNummer)
        {
            // Null, empty or whitespace-only input returns null without a database call.
            if (string.IsNullOrWhiteSpace(trackingNummer)) return null;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT TOP 1 p.* FROM dbo.[" + TblPaket + @"] p
INNER JOIN dbo.[" + TblShipment + @"] s ON s.id = p.shipment_id
WHERE s.firma_id = @firma_id AND p.tracking_nummer = @t;";
                // Reads the company id straight from the provider instead of through GetCtx, so
                // this lookup works even when no user id is set.
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                // Surrounding whitespace is trimmed before matching, e.g. " 00340 " is searched as
                // "00340"; inner spaces are kept.
                cmd.Parameters.AddWithValue("@t", trackingNummer.Trim());
                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    return SqlModelMapper.Map<Paket>(r);
                }
            }
            return null;
        }

        /// <summary>
        /// Inserts a parcel and returns it with the id assigned by the database.
        /// </summary>
        public async Task<Paket> AddPaketAsync(Paket paket)
        {
            if (paket == null) throw new ArgumentNullException(nameof(paket));
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildInsertAsync<Paket>(con, TblPaket, null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, paket, GetCtx());
                var res = await cmd.ExecuteScalarAsync();
                SqlModelMapper.TrySet(paket, "Id", Convert.ToInt32(res));
            }
            return paket;
        }

        /// <summary>
        /// Updates a parcel by its Id through the generic update plan.
        /// </summary>
        public async Task<Paket> UpdatePaketAsync(Paket paket)
        {
            if (paket == null) throw new ArgumentNullException(nameof(paket));
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildUpdateAsync<Paket>(con, TblPaket, "id", "firma_id", null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, paket, GetCtx(), paket.Id);
                await cmd.ExecuteNonQueryAsync();
            }
            return paket;
        }

        /// <summary>
        /// Deletes one parcel by id; its parcel positions are not removed by this statement, unlike
        /// the cascade in DeleteShipmentAsync.
        /// </summary>
        public async Task DeletePaketAsync(int id)
        {
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"DELETE FROM dbo.[" + TblPaket + @"] WHERE id = @id;";
                cmd.Parameters.AddWithValue("@id", id);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        // ==== PAKET_POSITIONEN ====
        public async Task<List<PaketPosition>> GetPaketPositionenAsync(int paketId)
        {
            var list = new List<PaketPosition>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT * FROM dbo.[" + TblPaketPos + @"]
WHERE paket_id = @pid
ORDER BY id;";
                cmd.Parameters.AddWithValue("@pid", paketId);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(SqlModelMapper.Map<PaketPosition>(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Inserts a parcel position and sets its generated Id on the passed object.
        /// </summary>
        public async Task<PaketPosition> AddPaketPositionAsync(PaketPosition pos)
        {
            if (pos == null) throw new ArgumentNullException(nameof(pos));
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildInsertAsync<PaketPosition>(con, TblPaketPos, null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, pos, GetCtx());
                var res = await cmd.ExecuteScalarAsync();
                SqlModelMapper.TrySet(pos, "Id", Convert.ToInt32(res));
            }
            return pos;
        }

        /// <summary>
        /// Removes one parcel position by its own id.
        /// </summary>
        public async Task DeletePaketPositionAsync(int id)
        {
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"DELETE FROM dbo.[" + TblPaketPos + @"] WHERE id = @id;";
                cmd.Parameters.AddWithValue("@id", id);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        // ==== STATUS_HISTORIE ====
        public async Task<List<ShipmentStatusHistorie>> GetStatusHistorieByShipmentIdsAsync(IReadOnlyCollection<int> shipmentIds)
        {
            var list = new List<ShipmentStatusHistorie>();
            var eindeutig = (shipmentIds ?? Array.Empty<int>()).Where(id => id > 0).Distinct().ToList();
            if (eindeutig.Count == 0) return list;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                foreach (var block in eindeutig.Chunk(500))
                {
                    using var cmd = con.CreateCommand();
                    cmd.CommandText = "SELECT * FROM dbo.[" + TblHistorie + "] WHERE shipment_id IN (" + string.Join(",", Platzhalter(cmd, block)) + ");";
                    using var r = await cmd.ExecuteReaderAsync();
                    while (await r.ReadAsync())
                    {
                        list.Add(SqlModelMapper.Map<ShipmentStatusHistorie>(r));
                    }
                }
            }
            // Sorted in memory by time, with Id as tie-breaker: two entries stamped at the same
            // moment keep the order in which they were inserted if ids ascend with insertion.
            return list.OrderBy(h => h.Zeitstempel).ThenBy(h => h.Id).ToList();
        }

        /// <summary>
        /// History of one shipment in chronological order, sorted by the server.
        /// </summary>
        public async Task<List<ShipmentStatusHistorie>> GetStatusHistorieAsync(int shipmentId)
        {
            var list = new List<ShipmentStatusHistorie>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT * FROM dbo.[" + TblHistorie + @"]
WHERE shipment_id = @sid
ORDER BY zeitstempel;";
                cmd.Parameters.AddWithValue("@sid", shipmentId);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(SqlModelMapper.Map<ShipmentStatusHistorie>(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Removes all history entries of one shipment, limited to shipments of the current
        /// company.
        /// </summary>
        public async Task DeleteStatusHistorieByShipmentIdAsync(int shipmentId)
        {
            // Ids of zero or below return immediately, before GetCtx, so even a missing user id
            // does not throw for them.
            if (shipmentId <= 0) return;
            var ctx = GetCtx();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                // DELETE statt TRUNCATE: firmaübergreifende Sendungen sind geschützt.
                cmd.CommandText = @"
DELETE h
FROM dbo.[" + TblHistorie + @"] h
INNER JOIN dbo.[" + TblShipment + @"] s ON s.id = h.shipment_id
WHERE h.shipment_id = @sid AND s.firma_id = @firma_id;";
                // The join to shipments lets the company filter apply although the history table
                // is filtered by shipment id; history of another company's shipment with the same
                // id is left alone.
                cmd.Parameters.AddWithValue("@sid", shipmentId);
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Appends a history entry after verifying the shipment belongs to the current company.
        /// </summary>
        public async Task<ShipmentStatusHistorie> AddStatusHistorieAsync(ShipmentStatusHistorie eintrag)
        {
            if (eintrag == null) throw new ArgumentNullException(nameof(eintrag));
            var ctx = GetCtx();
            // The acting user is always taken from the context, overriding whatever BenutzerId the
            // caller set.
            eintrag.BenutzerId = ctx.UserId;
            // Ownership check through GetShipmentByIdAsync, which returns null for shipments of
            // other companies; it uses its own connection, and the insert below opens a second
            // one.
            if (await GetShipmentByIdAsync(eintrag.ShipmentId) == null)
                throw new InvalidOperationException("Die Sendung gehört nicht zu dieser Firma.");
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildInsertAsync<ShipmentStatusHistorie>(con, TblHistorie, null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, eintrag, ctx);
                var res = await cmd.ExecuteScalarAsync();
                SqlModelMapper.TrySet(eintrag, "Id", Convert.ToInt32(res));
            }
            return eintrag;
        }

        // ==== ZOLLDATEN ====
        public async Task<ShipmentZolldaten> GetZolldatenAsync(int shipmentId)
        {
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.[" + TblZoll + @"]
WHERE shipment_id = @sid;";
                cmd.Parameters.AddWithValue("@sid", shipmentId);
                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    return SqlModelMapper.Map<ShipmentZolldaten>(r);
                }
            }
            return null;
        }

        /// <summary>
        /// Inserts or updates the customs data of a shipment, choosing by whether a row already
        /// exists for daten.ShipmentId.
        /// </summary>
        public async Task<ShipmentZolldaten> UpsertZolldatenAsync(ShipmentZolldaten daten)
        {
            if (daten == null) throw new ArgumentNullException(nameof(daten));
            // The existing row is read first on a separate connection; its presence decides the
            // branch below.
            var old = await GetZolldatenAsync(daten.ShipmentId);
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                // No row yet: insert and take the generated id. Example: shipment 12 without
                // customs data gets a new row and daten.Id is set to its id.
                if (old == null)
                {
                    var plan = await _builder.BuildInsertAsync<ShipmentZolldaten>(con, TblZoll, null);
                    using var cmd = con.CreateCommand();
                    cmd.CommandText = plan.Sql;
                    plan.FillParams(cmd, daten, GetCtx());
                    var res = await cmd.ExecuteScalarAsync();
                    SqlModelMapper.TrySet(daten, "Id", Convert.ToInt32(res));
                }
                else
                {
                    // An existing row wins over the caller's Id: whatever Id the caller passed is
                    // replaced by the stored one, so the update always targets the row found for
                    // this shipment.
                    daten.Id = old.Id;
                    var plan = await _builder.BuildUpdateAsync<ShipmentZolldaten>(con, TblZoll, "id", "firma_id", null);
                    using var cmd = con.CreateCommand();
                    cmd.CommandText = plan.Sql;
                    plan.FillParams(cmd, daten, GetCtx(), daten.Id);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            return daten;
        }

        // ==== CARRIER ====
        public async Task<List<Carrier>> GetCarriersAsync()
        {
            var ctx = GetCtx();
            var list = new List<Carrier>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT * FROM dbo.[" + TblCarrier + @"]
WHERE firma_id = @firma_id
ORDER BY name;";
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(SqlModelMapper.Map<Carrier>(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Returns null when the carrier is missing or belongs to another company;
        /// AddVersandServiceAsync uses that as its ownership check.
        /// </summary>
        public async Task<Carrier> GetCarrierByIdAsync(int id)
        {
            var ctx = GetCtx();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.[" + TblCarrier + @"]
WHERE id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    return SqlModelMapper.Map<Carrier>(r);
                }
            }
            return null;
        }

        /// <summary>
        /// Inserts a carrier for the current company and returns it with its new Id.
        /// </summary>
        public async Task<Carrier> AddCarrierAsync(Carrier carrier)
        {
            if (carrier == null) throw new ArgumentNullException(TblCarrier);
            var ctx = GetCtx();
            // The company is forced from the context so a carrier is always created for the active
            // company.
            carrier.FirmaId = ctx.firma_id;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildInsertAsync<Carrier>(con, TblCarrier, null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, carrier, ctx);
                var res = await cmd.ExecuteScalarAsync();
                SqlModelMapper.TrySet(carrier, "Id", Convert.ToInt32(res));
            }
            return carrier;
        }

        /// <summary>
        /// Updates a carrier by Id after forcing its company to the active one.
        /// </summary>
        public async Task<Carrier> UpdateCarrierAsync(Carrier carrier)
        {
            if (carrier == null) throw new ArgumentNullException(TblCarrier);
            var ctx = GetCtx();
            carrier.FirmaId = ctx.firma_id;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildUpdateAsync<Carrier>(con, TblCarrier, "id", "firma_id", null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, carrier, ctx, carrier.Id);
                await cmd.ExecuteNonQueryAsync();
            }
            return carrier;
        }

        /// <summary>
        /// Deletes a carrier only when it belongs to the current company; an id of another company
        /// deletes nothing and raises no error.
        /// </summary>
        public async Task DeleteCarrierAsync(int id)
        {
            var ctx = GetCtx();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
DELETE FROM dbo.[" + TblCarrier + @"]
WHERE id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        // ==== VERSAND_SERVICES ====
        public async Task<List<VersandServiceModel>> GetVersandServicesAsync(int carrierId)
        {
            var list = new List<VersandServiceModel>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT * FROM dbo.[" + TblService + @"]
WHERE carrier_id = @cid
ORDER BY sort_order, name;";
                cmd.Parameters.AddWithValue("@cid", carrierId);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(SqlModelMapper.Map<VersandServiceModel>(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Inserts a service only for a carrier owned by the current company.
        /// </summary>
        public async Task<VersandServiceModel> AddVersandServiceAsync(VersandServiceModel service)
        {
            if (service == null) throw new ArgumentNullException(nameof(service));
            // Ownership check via GetCarrierByIdAsync on its own connection; a foreign or unknown
            // carrier id throws before anything is written.
            if (await GetCarrierByIdAsync(service.CarrierId) == null)
                throw new InvalidOperationException("Der Carrier gehört nicht zu dieser Firma.");
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildInsertAsync<VersandServiceModel>(con, TblService, null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, service, GetCtx());
                var res = await cmd.ExecuteScalarAsync();
                SqlModelMapper.TrySet(service, "Id", Convert.ToInt32(res));
            }
            return service;
        }

        /// <summary>
        /// Updates a service by its Id through the generic plan.
        /// </summary>
        public async Task<VersandServiceModel> UpdateVersandServiceAsync(VersandServiceModel service)
        {
            if (service == null) throw new ArgumentNullException(nameof(service));
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildUpdateAsync<VersandServiceModel>(con, TblService, "id", "firma_id", null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, service, GetCtx(), service.Id);
                await cmd.ExecuteNonQueryAsync();
            }
            return service;
        }

        /// <summary>
        /// Deletes one service by id.
        /// </summary>
        public async Task DeleteVersandServiceAsync(int id)
        {
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"DELETE FROM dbo.[" + TblService + @"] WHERE id = @id;";
                cmd.Parameters.AddWithValue("@id", id);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        // ==== ABSENDER_PROFILE ====
        public async Task<List<AbsenderProfil>> GetAbsenderProfileAsync()
        {
            var ctx = GetCtx();
            var list = new List<AbsenderProfil>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT * FROM dbo.[" + TblAbsender + @"]
WHERE firma_id = @firma_id
ORDER BY ist_standard DESC, name;";
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(SqlModelMapper.Map<AbsenderProfil>(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Inserts a sender profile for the active company and returns it with its generated Id.
        /// </summary>
        public async Task<AbsenderProfil> AddAbsenderProfilAsync(AbsenderProfil profil)
        {
            if (profil == null) throw new ArgumentNullException(nameof(profil));
            var ctx = GetCtx();
            profil.FirmaId = ctx.firma_id;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildInsertAsync<AbsenderProfil>(con, TblAbsender, null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, profil, ctx);
                var res = await cmd.ExecuteScalarAsync();
                SqlModelMapper.TrySet(profil, "Id", Convert.ToInt32(res));
            }
            return profil;
        }

        /// <summary>
        /// Updates a sender profile after forcing its company to the active one.
        /// </summary>
        public async Task<AbsenderProfil> UpdateAbsenderProfilAsync(AbsenderProfil profil)
        {
            if (profil == null) throw new ArgumentNullException(nameof(profil));
            var ctx = GetCtx();
            profil.FirmaId = ctx.firma_id;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildUpdateAsync<AbsenderProfil>(con, TblAbsender, "id", "firma_id", null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, profil, ctx, profil.Id);
                await cmd.ExecuteNonQueryAsync();
            }
            return profil;
        }

        /// <summary>
        /// Deletes a sender profile only within the current company.
        /// </summary>
        public async Task DeleteAbsenderProfilAsync(int id)
        {
            var ctx = GetCtx();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
DELETE FROM dbo.[" + TblAbsender + @"]
WHERE id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        // ==== VERPACKUNGSVORLAGEN ====
        public async Task<List<Verpackungsvorlage>> GetVerpackungsvorlagenAsync()
        {
            var ctx = GetCtx();
            var list = new List<Verpackungsvorlage>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT * FROM dbo.[" + TblVerpackung + @"]
WHERE firma_id = @firma_id
ORDER BY sort_order, name;";
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(SqlModelMapper.Map<Verpackungsvorlage>(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Inserts a packaging template for the active company.
        /// </summary>
        public async Task<Verpackungsvorlage> AddVerpackungsvorlageAsync(Verpackungsvorlage vorlage)
        {
            if (vorlage == null) throw new ArgumentNullException(nameof(vorlage));
            var ctx = GetCtx();
            vorlage.FirmaId = ctx.firma_id;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildInsertAsync<Verpackungsvorlage>(con, TblVerpackung, null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, vorlage, ctx);
                var res = await cmd.ExecuteScalarAsync();
                SqlModelMapper.TrySet(vorlage, "Id", Convert.ToInt32(res));
            }
            return vorlage;
        }

        /// <summary>
        /// Updates a packaging template by Id within the active company.
        /// </summary>
        public async Task<Verpackungsvorlage> UpdateVerpackungsvorlageAsync(Verpackungsvorlage vorlage)
        {
            if (vorlage == null) throw new ArgumentNullException(nameof(vorlage));
            var ctx = GetCtx();
            vorlage.FirmaId = ctx.firma_id;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildUpdateAsync<Verpackungsvorlage>(con, TblVerpackung, "id", "firma_id", null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, vorlage, ctx, vorlage.Id);
                await cmd.ExecuteNonQueryAsync();
            }
            return vorlage;
        }

        /// <summary>
        /// Deletes a packaging template only within the current company.
        /// </summary>
        public async Task DeleteVerpackungsvorlageAsync(int id)
        {
            var ctx = GetCtx();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
DELETE FROM dbo.[" + TblVerpackung + @"]
WHERE id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        // ==== VERSAND_REGELN ====
        public async Task<List<VersandRegel>> GetVersandRegelnAsync()
        {
            var ctx = GetCtx();
            var list = new List<VersandRegel>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT * FROM dbo.[" + TblRegel + @"]
WHERE firma_id = @firma_id
ORDER BY prioritaet;";
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(SqlModelMapper.Map<VersandRegel>(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Inserts a shipping rule for the active company.
        /// </summary>
        public async Task<VersandRegel> AddVersandRegelAsync(VersandRegel regel)
        {
            if (regel == null) throw new ArgumentNullException(nameof(regel));
            var ctx = GetCtx();
            regel.FirmaId = ctx.firma_id;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildInsertAsync<VersandRegel>(con, TblRegel, null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, regel, ctx);
                var res = await cmd.ExecuteScalarAsync();
                SqlModelMapper.TrySet(regel, "Id", Convert.ToInt32(res));
            }
            return regel;
        }

        /// <summary>
        /// Updates a shipping rule by Id after forcing its company.
        /// </summary>
        public async Task<VersandRegel> UpdateVersandRegelAsync(VersandRegel regel)
        {
            if (regel == null) throw new ArgumentNullException(nameof(regel));
            var ctx = GetCtx();
            regel.FirmaId = ctx.firma_id;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildUpdateAsync<VersandRegel>(con, TblRegel, "id", "firma_id", null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, regel, ctx, regel.Id);
                await cmd.ExecuteNonQueryAsync();
            }
            return regel;
        }

        /// <summary>
        /// Deletes a shipping rule only within the current company.
        /// </summary>
        public async Task DeleteVersandRegelAsync(int id)
        {
            var ctx = GetCtx();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
DELETE FROM dbo.[" + TblRegel + @"]
WHERE id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        // ==== DRUCK_EINSTELLUNGEN ====
        public async Task<List<DruckEinstellung>> GetDruckEinstellungenAsync()
        {
            var ctx = GetCtx();
            var list = new List<DruckEinstellung>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT * FROM dbo.[" + TblDruck + @"]
WHERE firma_id = @firma_id
ORDER BY name;";
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(SqlModelMapper.Map<DruckEinstellung>(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Inserts a print setting for the active company.
        /// </summary>
        public async Task<DruckEinstellung> AddDruckEinstellungAsync(DruckEinstellung einstellung)
        {
            if (einstellung == null) throw new ArgumentNullException(nameof(einstellung));
            var ctx = GetCtx();
            einstellung.FirmaId = ctx.firma_id;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildInsertAsync<DruckEinstellung>(con, TblDruck, null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, einstellung, ctx);
                var res = await cmd.ExecuteScalarAsync();
                SqlModelMapper.TrySet(einstellung, "Id", Convert.ToInt32(res));
            }
            return einstellung;
        }

        /// <summary>
        /// Updates a print setting by Id after forcing its company.
        /// </summary>
        public async Task<DruckEinstellung> UpdateDruckEinstellungAsync(DruckEinstellung einstellung)
        {
            if (einstellung == null) throw new ArgumentNullException(nameof(einstellung));
            var ctx = GetCtx();
            einstellung.FirmaId = ctx.firma_id;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildUpdateAsync<DruckEinstellung>(con, TblDruck, "id", "firma_id", null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, einstellung, ctx, einstellung.Id);
                await cmd.ExecuteNonQueryAsync();
            }
            return einstellung;
        }

        /// <summary>
        /// Deletes a print setting only within the current company.
        /// </summary>
        public async Task DeleteDruckEinstellungAsync(int id)
        {
            var ctx = GetCtx();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
DELETE FROM dbo.[" + TblDruck + @"]
WHERE id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        // ==== RETOUREN ====
        public async Task<List<RetourShipment>> GetRetourShipmentsAsync(int firmaId)
        {
            var list = new List<RetourShipment>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT * FROM dbo.[" + TblRetour + @"]
WHERE firma_id = @firma_id
ORDER BY erstellt_am DESC;";
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(SqlModelMapper.Map<RetourShipment>(r));
                }
            }
            return list;
        }

        /// <summary>
        /// One return by id, or null when missing or owned by another company.
        /// </summary>
        public async Task<RetourShipment> GetRetourShipmentByIdAsync(int id)
        {
            var ctx = GetCtx();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.[" + TblRetour + @"]
WHERE id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    return SqlModelMapper.Map<RetourShipment>(r);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns of one original shipment within the current company.
        /// </summary>
        public async Task<List<RetourShipment>> GetRetourShipmentsByOriginalIdAsync(int originalShipmentId)
        {
            var list = new List<RetourShipment>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT * FROM dbo.[" + TblRetour + @"]
WHERE original_shipment_id = @oid AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@oid", originalShipmentId);
                // GetCtx is evaluated here after the connection is opened, so a missing user id
                // throws only at this point.
                cmd.Parameters.AddWithValue("@firma_id", GetCtx().firma_id);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(SqlModelMapper.Map<RetourShipment>(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Inserts a return for the active company and returns it with its generated Id.
        /// </summary>
        public async Task<RetourShipment> AddRetourShipmentAsync(RetourShipment retour)
        {
            if (retour == null) throw new ArgumentNullException(nameof(retour));
            var ctx = GetCtx();
            retour.FirmaId = ctx.firma_id;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildInsertAsync<RetourShipment>(con, TblRetour, null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, retour, ctx);
                var res = await cmd.ExecuteScalarAsync();
                SqlModelMapper.TrySet(retour, "Id", Convert.ToInt32(res));
            }
            return retour;
        }

        /// <summary>
        /// Updates a return by Id after forcing its company.
        /// </summary>
        public async Task<RetourShipment> UpdateRetourShipmentAsync(RetourShipment retour)
        {
            if (retour == null) throw new ArgumentNullException(nameof(retour));
            var ctx = GetCtx();
            retour.FirmaId = ctx.firma_id;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildUpdateAsync<RetourShipment>(con, TblRetour, "id", "firma_id", null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, retour, ctx, retour.Id);
                await cmd.ExecuteNonQueryAsync();
            }
            return retour;
        }

        /// <summary>
        /// Deletes a return only within the current company; its positions are not removed by this
        /// statement.
        /// </summary>
        public async Task DeleteRetourShipmentAsync(int id)
        {
            var ctx = GetCtx();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
DELETE FROM dbo.[" + TblRetour + @"]
WHERE id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Positions of one return, in id order.
        /// </summary>
        public async Task<List<RetourPosition>> GetRetourPositionenAsync(int retourShipmentId)
        {
            var list = new List<RetourPosition>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT * FROM dbo.[" + TblRetourPos + @"]
WHERE retour_shipment_id = @rid
ORDER BY id;";
                cmd.Parameters.AddWithValue("@rid", retourShipmentId);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(SqlModelMapper.Map<RetourPosition>(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Inserts a return position and sets its generated Id on the passed object.
        /// </summary>
        public async Task<RetourPosition> AddRetourPositionAsync(RetourPosition position)
        {
            if (position == null) throw new ArgumentNullException(nameof(position));
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildInsertAsync<RetourPosition>(con, TblRetourPos, null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, position, GetCtx());
                var res = await cmd.ExecuteScalarAsync();
                SqlModelMapper.TrySet(position, "Id", Convert.ToInt32(res));
            }
            return position;
        }

        /// <summary>
        /// Deletes one return position by id.
        /// </summary>
        public async Task DeleteRetourPositionAsync(int id)
        {
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"DELETE FROM dbo.[" + TblRetourPos + @"] WHERE id = @id;";
                cmd.Parameters.AddWithValue("@id", id);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        // ==== CARRIER_TARIF_EINTRAEGE ====
        public async Task<List<CarrierTarifEintrag>> GetTarifEintraegeAsync(int carrierId)
        {
            var ctx = GetCtx();
            var list = new List<CarrierTarifEintrag>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT * FROM dbo.[" + TblTarif + @"]
WHERE carrier_id = @carrier_id AND firma_id = @firma_id
ORDER BY sort_order;";
                cmd.Parameters.AddWithValue("@carrier_id", carrierId);
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(SqlModelMapper.Map<CarrierTarifEintrag>(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Inserts a tariff entry for the active company and returns it with its generated Id.
        /// </summary>
        public async Task<CarrierTarifEintrag> AddTarifEintragAsync(CarrierTarifEintrag eintrag)
        {
            if (eintrag == null) throw new ArgumentNullException(nameof(eintrag));
            var ctx = GetCtx();
            eintrag.FirmaId = ctx.firma_id;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildInsertAsync<CarrierTarifEintrag>(con, TblTarif, null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, eintrag, ctx);
                var res = await cmd.ExecuteScalarAsync();
                SqlModelMapper.TrySet(eintrag, "Id", Convert.ToInt32(res));
            }
            return eintrag;
        }

        /// <summary>
        /// Changes only the price column. Returns true when a row matched; false when the id is
        /// unknown or belongs to another company, so callers can tell a no-op from a success.
        /// </summary>
        public async Task<bool> UpdateTarifEintragPreisAsync(int id, decimal preis)
        {
            var ctx = GetCtx();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
UPDATE dbo.[" + TblTarif + @"]
SET preis = @preis
WHERE id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@preis", preis);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                var rows = await cmd.ExecuteNonQueryAsync();
                return rows > 0;
            }
        }

        /// <summary>
        /// Removes every tariff entry of a carrier within the current company in one statement,
        /// e.g. before rewriting the carrier's tariff table.
        /// </summary>
        public async Task DeleteTarifEintraegeByCarrierAsync(int carrierId)
        {
            var ctx = GetCtx();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
DELETE FROM dbo.[" + TblTarif + @"]
WHERE carrier_id = @carrier_id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@carrier_id", carrierId);
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        // ==== PICKUP_AUFTRAEGE ====
        public async Task<List<PickupAuftrag>> GetPickupAuftraegeAsync(int firmaId)
        {
            var list = new List<PickupAuftrag>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT * FROM dbo.[" + TblPickup + @"]
WHERE firma_id = @firma_id
ORDER BY abholdatum DESC;";
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(SqlModelMapper.Map<PickupAuftrag>(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the first row for the id within the current company, or null when none matches.
        /// </summary>
        public async Task<PickupAuftrag> GetPickupAuftragByIdAsync(int id)
        {
            var ctx = GetCtx();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT * FROM dbo.[" + TblPickup + @"]
WHERE id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    return SqlModelMapper.Map<PickupAuftrag>(r);
                }
            }
            return null;
        }

        /// <summary>
        /// Inserts a pickup order for the active company and returns it with its generated Id.
        /// </summary>
        public async Task<PickupAuftrag> AddPickupAuftragAsync(PickupAuftrag auftrag)
        {
            if (auftrag == null) throw new ArgumentNullException(nameof(auftrag));
            var ctx = GetCtx();
            auftrag.FirmaId = ctx.firma_id;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildInsertAsync<PickupAuftrag>(con, TblPickup, null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, auftrag, ctx);
                var res = await cmd.ExecuteScalarAsync();
                SqlModelMapper.TrySet(auftrag, "Id", Convert.ToInt32(res));
            }
            return auftrag;
        }

        /// <summary>
        /// Updates a pickup order by Id after forcing its company.
        /// </summary>
        public async Task<PickupAuftrag> UpdatePickupAuftragAsync(PickupAuftrag auftrag)
        {
            if (auftrag == null) throw new ArgumentNullException(nameof(auftrag));
            var ctx = GetCtx();
            auftrag.FirmaId = ctx.firma_id;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var plan = await _builder.BuildUpdateAsync<PickupAuftrag>(con, TblPickup, "id", "firma_id", null);
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, auftrag, ctx, auftrag.Id);
                await cmd.ExecuteNonQueryAsync();
            }
            return auftrag;
        }

        /// <summary>
        /// Deletes a pickup order only within the current company.
        /// </summary>
        public async Task DeletePickupAuftragAsync(int id)
        {
            var ctx = GetCtx();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
DELETE FROM dbo.[" + TblPickup + @"]
WHERE id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        // ==== SHIPPING/SKONTO/RABATT PRESETS ====
        public async Task<List<ShippingPresetEntity>> GetShippingPresetsAsync()
        {
            var ctx = GetCtx();
            var list = new List<ShippingPresetEntity>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT Id, firma_id, Name, Price, ShippingService, IsDefault, Erstelldatum, Aenderungsdatum
FROM dbo.[" + TblShippingPreset + @"]
WHERE firma_id = @firma_id
ORDER BY IsDefault DESC, Name;";
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    // The reader ordinals 0 to 7 must match the SELECT list above. NULL text
                    // becomes "", NULL price 0.0 and NULL IsDefault false; the decimal price is
                    // converted to double for the model.
                    list.Add(new ShippingPresetEntity
                    {
                        Id = r.GetGuid(0),
                        FirmaId = r.GetInt32(1),
                        Name = r.IsDBNull(2) ? "" : r.GetString(2),
                        Price = r.IsDBNull(3) ? 0.0 : (double)r.GetDecimal(3),
                        ShippingService = r.IsDBNull(4) ? "" : r.GetString(4),
                        IsDefault = !r.IsDBNull(5) && r.GetBoolean(5),
                        Erstelldatum = r.IsDBNull(6) ? (DateTime?)null : r.GetDateTime(6),
                        Aenderungsdatum = r.IsDBNull(7) ? (DateTime?)null : r.GetDateTime(7)
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Replaces the company's complete set of shipping presets with the given list inside one
        /// transaction.
        /// </summary>
        public async Task SaveShippingPresetsAsync(List<ShippingPresetEntity> presets)
        {
            var ctx = GetCtx();
            // A null list is treated as empty, which still runs the delete below and so removes
            // all presets of the company.
            if (presets == null) presets = new List<ShippingPresetEntity>();
            // Genau EIN Standard forcieren.
            if (presets.Count > 0)
            {
                // Leaves exactly one preset flagged as default. Example: A and B flagged, C not: A
                // is the keeper and only A stays flagged. None flagged: the first entry becomes
                // the default. Flags are changed on the caller's objects.
                var defaults = presets.Where(p => p.IsDefault).ToList();
                var keeper = defaults.Count == 0 ? presets[0] : defaults[0];
                foreach (var p in presets)
                {
                    // The flag is kept by the chosen object itself and by any entry sharing its
                    // non-empty Id.
                    p.IsDefault = ReferenceEquals(p, keeper) || (keeper.Id != Guid.Empty && p.Id == keeper.Id);
                }
            }
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                // BeginTransactionAsync returns a DbTransaction; the cast gives the SqlTransaction
                // that SqlCommand.Transaction expects.
                using var tx = (SqlTransaction)await con.BeginTransactionAsync();
                try
                {
                    // Delete-then-insert inside one transaction: presets missing from the list are
                    // gone after commit, and a failed insert restores the previous set through the
                    // rollback.
                    using (var del = con.CreateCommand())
                    {
                        del.Transaction = tx;
                        del.CommandText = @"DELETE FROM dbo.[" + TblShippingPreset + @"] WHERE firma_id = @firma_id;";
                        del.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                        await del.ExecuteNonQueryAsync();
                    }
                    foreach (var p in presets)
                    {
                        using var ins = con.CreateCommand();
                        ins.Transaction = tx;
                        ins.CommandText = @"
INSERT INTO dbo.[" + TblShippingPreset + @"]
    (Id, firma_id, Name, Price, ShippingService, IsDefault, Erstelldatum, Aenderungsdatum)
VALUES
    (@Id, @firma_id, @Name, @Price, @ShippingService, @IsDefault, @Erstelldatum, @Aenderungsdatum);";
                        // Entries without an id get a new Guid, written back into the caller's
                        // object so it carries the stored key afterwards.
                        if (p.Id == Guid.Empty) p.Id = Guid.NewGuid();
                        p.FirmaId = ctx.firma_id;
                        // A creation date already set is kept across saves; only missing ones are
                        // stamped, while the change date is refreshed for every entry on every
                        // save.
                        p.Erstelldatum ??= DateTime.UtcNow;
                        p.Aenderungsdatum = DateTime.UtcNow;
                        ins.Parameters.AddWithValue("@Id", p.Id);
                        ins.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                        ins.Parameters.AddWithValue("@Name", p.Name ?? "");
                        // The model's double price is stored as decimal; a NaN or infinite price
                        // makes the cast throw OverflowException, which rolls back the whole save.
                        ins.Parameters.AddWithValue("@Price", (decimal)p.Price);
                        ins.Parameters.AddWithValue("@ShippingService", p.ShippingService ?? "");
                        ins.Parameters.AddWithValue("@IsDefault", p.IsDefault);
                        ins.Parameters.AddWithValue("@Erstelldatum", p.Erstelldatum ?? DateTime.UtcNow);
                        ins.Parameters.AddWithValue("@Aenderungsdatum", p.Aenderungsdatum ?? (object)DBNull.Value);
                        await ins.ExecuteNonQueryAsync();
                    }
                    // Commit only after the delete and every insert succeeded.
                    await tx.CommitAsync();
                }
                catch
                {
                    // Rolls back and rethrows, leaving the previously stored presets in place.
                    await tx.RollbackAsync();
                    throw;
                }
            }
        }

        /// <summary>
        /// Default first, then ascending percent and days; [Percent] is bracketed because PERCENT
        /// is a reserved word in T-SQL.
        /// </summary>
        public async Task<List<SkontoPresetEntity>> GetSkontoPresetsAsync()
        {
            var ctx = GetCtx();
            var list = new List<SkontoPresetEntity>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT Id, firma_id, Name, [Percent], Days, IsDefault, Erstelldatum, Aenderungsdatum
FROM dbo.[" + TblSkontoPreset + @"]
WHERE firma_id = @firma_id
ORDER BY IsDefault DESC, [Percent], Days;";
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    // Ordinal reads must match the SELECT list; NULL percent becomes 0, NULL days
                    // 0 and NULL IsDefault false.
                    list.Add(new SkontoPresetEntity
                    {
                        Id = r.GetGuid(0),
                        FirmaId = r.GetInt32(1),
                        Name = r.IsDBNull(2) ? "" : r.GetString(2),
                        Percent = r.IsDBNull(3) ? 0m : r.GetDecimal(3),
                        Days = r.IsDBNull(4) ? 0 : r.GetInt32(4),
                        IsDefault = !r.IsDBNull(5) && r.GetBoolean(5),
                        Erstelldatum = r.IsDBNull(6) ? (DateTime?)null : r.GetDateTime(6),
                        Aenderungsdatum = r.IsDBNull(7) ? (DateTime?)null : r.GetDateTime(7)
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Replaces all discount presets of the company with the given list in one transaction,
        /// with the same single-default rule as the shipping presets.
        /// </summary>
        public async Task SaveSkontoPresetsAsync(List<SkontoPresetEntity> presets)
        {
            var ctx = GetCtx();
            if (presets == null) presets = new List<SkontoPresetEntity>();
            if (presets.Count > 0)
            {
                // The first flagged entry, or the first entry when none is flagged, keeps the
                // default; entries sharing its non-empty Id also keep the flag.
                var defaults = presets.Where(p => p.IsDefault).ToList();
                var keeper = defaults.Count == 0 ? presets[0] : defaults[0];
                foreach (var p in presets)
                {
                    p.IsDefault = ReferenceEquals(p, keeper) || (keeper.Id != Guid.Empty && p.Id == keeper.Id);
                }
            }
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var tx = (SqlTransaction)await con.BeginTransactionAsync();
                try
                {
                    // Deletes every existing discount preset of the company before reinserting,
                    // inside the same transaction.
                    using (var del = con.CreateCommand())
                    {
                        del.Transaction = tx;
                        del.CommandText = @"DELETE FROM dbo.[" + TblSkontoPreset + @"] WHERE firma_id = @firma_id;";
                        del.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                        await del.ExecuteNonQueryAsync();
                    }
                    foreach (var p in presets)
                    {
                        using var ins = con.CreateCommand();
                        ins.Transaction = tx;
                        ins.CommandText = @"
INSERT INTO dbo.[" + TblSkontoPreset + @"]
    (Id, firma_id, Name, [Percent], Days, IsDefault, Erstelldatum, Aenderungsdatum)
VALUES
    (@Id, @firma_id, @Name, @Percent, @Days, @IsDefault, @Erstelldatum, @Aenderungsdatum);";
                        // Missing ids get a new Guid, written back into the caller's object.
                        if (p.Id == Guid.Empty) p.Id = Guid.NewGuid();
                        p.FirmaId = ctx.firma_id;
                        p.Erstelldatum ??= DateTime.UtcNow;
                        p.Aenderungsdatum = DateTime.UtcNow;
                        // Negative values are clamped before storing, e.g. -2 percent and -5 days
                        // are saved as 0 and 0; the caller's object is changed too.
                        if (p.Percent < 0m) p.Percent = 0m;
                        if (p.Days < 0) p.Days = 0;
                        ins.Parameters.AddWithValue("@Id", p.Id);
                        ins.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                        ins.Parameters.AddWithValue("@Name", p.Name ?? "");
                        ins.Parameters.AddWithValue("@Percent", p.Percent);
                        ins.Parameters.AddWithValue("@Days", p.Days);
                        ins.Parameters.AddWithValue("@IsDefault", p.IsDefault);
                        ins.Parameters.AddWithValue("@Erstelldatum", p.Erstelldatum ?? DateTime.UtcNow);
                        ins.Parameters.AddWithValue("@Aenderungsdatum", p.Aenderungsdatum ?? (object)DBNull.Value);
                        await ins.ExecuteNonQueryAsync();
                    }
                    // Commit only after every row was inserted.
                    await tx.CommitAsync();
                }
                catch
                {
                    // Rollback keeps the previous discount presets on any failure, then rethrows.
                    await tx.RollbackAsync();
                    throw;
                }
            }
        }

        /// <summary>
        /// Sorted by name; NULL tier JSON is returned as "[]" so callers always get a parsable
        /// empty array.
        /// </summary>
        public async Task<List<RabattStaffelEntity>> GetRabattStaffelnAsync()
        {
            var ctx = GetCtx();
            var list = new List<RabattStaffelEntity>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT Id, firma_id, Name, Einheit, StufenJson, IstAktiv, Erstelldatum, Aenderungsdatum
FROM dbo.[" + TblRabattStaffel + @"]
WHERE firma_id = @firma_id
ORDER BY Name;";
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    // Ordinals 0 to 7 follow the SELECT list; NULL text becomes "", NULL
                    // StufenJson "[]" and NULL IstAktiv false.
                    list.Add(new RabattStaffelEntity
                    {
                        Id = r.GetGuid(0),
                        FirmaId = r.GetInt32(1),
                        Name = r.IsDBNull(2) ? "" : r.GetString(2),
                        Einheit = r.IsDBNull(3) ? "" : r.GetString(3),
                        StufenJson = r.IsDBNull(4) ? "[]" : r.GetString(4),
                        IstAktiv = !r.IsDBNull(5) && r.GetBoolean(5),
                        Erstelldatum = r.IsDBNull(6) ? (DateTime?)null : r.GetDateTime(6),
                        Aenderungsdatum = r.IsDBNull(7) ? (DateTime?)null : r.GetDateTime(7)
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Replaces the company's discount tiers with the given list in one transaction. No
        /// single-default rule applies here; any number of entries may be active.
        /// </summary>
        public async Task SaveRabattStaffelnAsync(List<RabattStaffelEntity> staffeln)
        {
            var ctx = GetCtx();
            // A null list is treated as empty, which removes all tiers of the company.
            if (staffeln == null) staffeln = new List<RabattStaffelEntity>();
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using var tx = (SqlTransaction)await con.BeginTransactionAsync();
                try
                {
                    // Existing tiers of the company are deleted first, inside the transaction, so
                    // the insert loop rebuilds the full set.
                    using (var del = con.CreateCommand())
                    {
                        del.Transaction = tx;
                        del.CommandText = @"DELETE FROM dbo.[" + TblRabattStaffel + @"] WHERE firma_id = @firma_id;";
                        del.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                        await del.ExecuteNonQueryAsync();
                    }
                    foreach (var s in staffeln)
                    {
                        using var ins = con.CreateCommand();
                        ins.Transaction = tx;
                        ins.CommandText = @"
INSERT INTO dbo.[" + TblRabattStaffel + @"]
    (Id, firma_id, Name, Einheit, StufenJson, IstAktiv, Erstelldatum, Aenderungsdatum)
VALUES
    (@Id, @firma_id, @Name, @Einheit, @StufenJson, @IstAktiv, @Erstelldatum, @Aenderungsdatum);";
                        // Entries without an id receive a new Guid, written back into the caller's
                        // object.
                        if (s.Id == Guid.Empty) s.Id = Guid.NewGuid();
                        s.FirmaId = ctx.firma_id;
                        s.Erstelldatum ??= DateTime.UtcNow;
                        s.Aenderungsdatum = DateTime.UtcNow;
                        ins.Parameters.AddWithValue("@Id", s.Id);
                        ins.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                        ins.Parameters.AddWithValue("@Name", s.Name ?? "");
                        ins.Parameters.AddWithValue("@Einheit", s.Einheit ?? "");
                        // Null tier JSON is stored as "[]", matching what the reader returns for
                        // NULL.
                        ins.Parameters.AddWithValue("@StufenJson", s.StufenJson ?? "[]");
                        ins.Parameters.AddWithValue("@IstAktiv", s.IstAktiv);
                        ins.Parameters.AddWithValue("@Erstelldatum", s.Erstelldatum ?? DateTime.UtcNow);
                        ins.Parameters.AddWithValue("@Aenderungsdatum", s.Aenderungsdatum ?? (object)DBNull.Value);
                        await ins.ExecuteNonQueryAsync();
                    }
                    // Commit only after all tiers were inserted.
                    await tx.CommitAsync();
                }
                catch
                {
                    // Rollback restores the previous tiers before the exception is rethrown.
                    await tx.RollbackAsync();
                    throw;
                }
            }
        }
    }
}
