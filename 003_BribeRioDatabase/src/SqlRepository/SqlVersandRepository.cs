/*
 * Reads and writes shipment rows and their document links in SQL Server, scoping shipment queries
 * to the company id and user id supplied per call by injected delegates. Each public method opens
 * its own connection from the factory, runs one command or one transaction, and disposes
 * everything before returning. Inserts and updates get their SQL and parameter filling from a
 * shared command-builder plan, and result rows are turned into models by SqlModelMapper. Status
 * changes are compare-and-set updates, and hard deletion of a shipment runs its checks and
 * cascading deletes inside one transaction with lock hints.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Versand;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Versand‑Repository (CRUD‑Hälfte).
    /// </summary>
    public sealed partial class SqlVersandRepository : IVersandRepository, IVersandKernRepository
    {
        /// <summary>
        /// Called once per method, so every operation gets a fresh connection that it opens and
        /// disposes itself.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Evaluated on each GetCtx call, so the company scope follows whatever the provider
        /// returns at that moment.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        // ---------------- Tabellen‑Name‑Konstanten ----------------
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
        private const string TblLagerbewegung = "lagerbewegungen";
        
        // Der Verweis einer Retoure ist referenzbasiert:
        // Referenz des Lagerbewegungs-Journals = 'Retoure ' + retour_nr.
        private const string SqlRetourJournalVorhanden =
            "EXISTS (SELECT 1 FROM dbo.[" + TblLagerbewegung + "] b " +
            "WHERE b.firma_id = r.firma_id AND b.referenz = N'Retoure ' + r.retour_nr)";

        /// <summary>
        /// Filter fragment for a deletable return, using alias r: not yet received, status 0, 10,
        /// 20 or 99, no tracking number and no stock journal entry; a tracking value of spaces
        /// trims to '' and NULLIF turns that into NULL, so it counts as missing.
        /// </summary>
        private const string SqlRetourLoeschbar =
            "r.eingegangen_am IS NULL AND r.status IN (0, 10, 20, 99) " +
            "AND NULLIF(LTRIM(RTRIM(r.tracking_nummer)), N'') IS NULL " +
            "AND NOT EXISTS (SELECT 1 FROM dbo.[" + TblLagerbewegung + "] b " +
            "WHERE b.firma_id = r.firma_id AND b.referenz = N'Retoure ' + r.retour_nr)";

        /// <summary>
        /// Same blank-tracking test on its own: NULL, '' and whitespace-only values all count as
        /// having no shipment number.
        /// </summary>
        private const string SqlRetourOhneSendungsnummer =
            "NULLIF(LTRIM(RTRIM(r.tracking_nummer)), N'') IS NULL";

        private const string TblShippingPreset = "ShippingPresets";
        private const string TblSkontoPreset = "SkontoPresets";
        private const string TblRabattStaffel = "RabattStaffeln";

        /// <summary>
        /// One builder instance serves all methods; each insert or update asks it for a plan
        /// against the currently open connection.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        // ------------------------------------------------------------------
        public SqlVersandRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Builds the per-call context from both providers; a null or empty user id throws before
        /// any SQL runs, while the company id is passed on as returned.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            int firmaId = _firmaIdProvider();
            Guid? userId = _userIdProvider();
            if (userId == null || userId.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");
            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId.Value);
        }

        // ==================================================================
        // ================ SHIPMENT‑CRUD ===================================
        // ==================================================================

        public async Task<ObservableCollection<Shipment>> GetShipmentsAsync()
        {
            var ctx = GetCtx();
            var list = new List<Shipment>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = $@"
SELECT * FROM dbo.[{TblShipment}]
WHERE firma_id = @firma_id
ORDER BY erstellt_am DESC;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<Shipment>(r));
            // Rows arrive newest first because of ORDER BY erstellt_am DESC and keep that order in
            // the returned collection.
            return new ObservableCollection<Shipment>(list);
        }

        public async Task<Shipment?> GetShipmentByIdAsync(int id)
        {
            var ctx = GetCtx();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = $@"
SELECT TOP 1 * FROM dbo.[{TblShipment}]
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await using var r = await cmd.ExecuteReaderAsync();
            // The company filter means an id belonging to another company yields null just like a
            // missing id.
            return await r.ReadAsync() ? SqlModelMapper.Map<Shipment>(r) : null;
        }

        public async Task<List<Shipment>> GetShipmentsByStatusAsync(int status)
        {
            var ctx = GetCtx();
            var list = new List<Shipment>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = $@"
SELECT * FROM dbo.[{TblShipment}]
WHERE firma_id = @firma_id AND status = @status
ORDER BY erstellt_am DESC;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@status", status);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<Shipment>(r));
            // An unknown status value just gives an empty list.
            return list;
        }

        /// <summary>
        /// Shipments reachable through the link table for one document; a shipment linked twice to
        /// the same document would appear twice, since there is no DISTINCT.
        /// </summary>
        public async Task<List<Shipment>> GetShipmentsByDokumentIdAsync(int dokumentId)
        {
            var ctx = GetCtx();
            var list = new List<Shipment>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = $@"
SELECT s.* FROM dbo.[{TblShipment}] s
INNER JOIN dbo.[{TblShipmentDok}] sd ON sd.shipment_id = s.id
WHERE s.firma_id = @firma_id AND sd.dokument_id = @dok_id
ORDER BY s.erstellt_am DESC;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@dok_id", dokumentId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<Shipment>(r));
            return list;
        }

        public async Task<List<Shipment>> GetShipmentsByKundeIdAsync(
            int kundeId, string? kundenNr)
        {
            var ctx = GetCtx();
            var list = new List<Shipment>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // Two ways to a customer's shipments: through linked documents whose KundeId matches,
            // or through referenz_kunden_nr; UNION drops rows found both ways, and the second
            // branch returns nothing when the number is NULL or empty. ORDER BY uses the bare
            // column name because it sorts the combined result.
            cmd.CommandText = $@"
SELECT s.* FROM dbo.[{TblShipment}] s
INNER JOIN dbo.[{TblShipmentDok}] sd ON sd.shipment_id = s.id
INNER JOIN dbo.[Dokumente] d ON d.id = sd.dokument_id AND d.firma_id = s.firma_id
WHERE s.firma_id = @firma_id AND d.KundeId = @kundeId
UNION
SELECT s.* FROM dbo.[{TblShipment}] s
WHERE s.firma_id = @firma_id
  AND @kundenNr IS NOT NULL AND @kundenNr <> N''
  AND s.referenz_kunden_nr = @kundenNr
ORDER BY erstellt_am DESC;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@kundeId", kundeId);
            // A C# null is sent as DBNull.Value so the SQL IS NOT NULL test sees a real NULL.
            cmd.Parameters.AddWithValue("@kundenNr", (object?)kundenNr ?? DBNull.Value);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<Shipment>(r));
            return list;
        }

        public async Task<Shipment> AddShipmentAsync(Shipment shipment)
        {
            if (shipment == null) throw new ArgumentNullException(nameof(shipment));
            var ctx = GetCtx();
            // Company and user are always overwritten from the context, whatever the caller set.
            shipment.FirmaId = ctx.firma_id;
            shipment.UserId = ctx.UserId;

            await using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<Shipment>(con, TblShipment);
            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, shipment, ctx);
            // The scalar returned by the insert plan is converted to int and written back as the
            // new Id on the same object, which is then returned.
            var result = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(shipment, "Id", Convert.ToInt32(result));
            return shipment;
        }

        public async Task<Shipment> UpdateShipmentAsync(Shipment shipment)
        {
            if (shipment == null) throw new ArgumentNullException(nameof(shipment));
            var ctx = GetCtx();
            // Only the company and the change timestamp (local time) are refreshed; UserId keeps
            // whatever value the object already has.
            shipment.FirmaId = ctx.firma_id;
            shipment.GeaendertAm = DateTime.Now;

            await using var con = _connectionFactory();
            await con.OpenAsync();
            // The update plan keys on id and firma_id, so a shipment of another company is not
            // touched; the row count is not checked, so a missing row passes silently.
            var plan = await _builder.BuildUpdateAsync<Shipment>(con, TblShipment, "id", "firma_id");
            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, shipment, ctx, shipment.Id);
            await cmd.ExecuteNonQueryAsync();
            return shipment;
        }

        /// <summary>
        /// Compare-and-set status change: the row is updated only if its current status still
        /// equals erwarteterStatus. Example: status 10, call (10 → 20) updates one row and returns
        /// true; a second concurrent call with the same arguments then finds 20, updates nothing
        /// and returns false.
        /// </summary>
        public async Task<bool> StatusSetzenWennAsync(
            int shipmentId, int erwarteterStatus, int neuerStatus,
            DateTime? versendetAmUtc = null)
        {
            var ctx = GetCtx();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // versendet_am is appended to SET only when a value is given, so a null argument
            // leaves the stored value untouched.
            cmd.CommandText = $@"
UPDATE dbo.[{TblShipment}]
SET status = @neu, geaendert_am = @geaendert_am{(versendetAmUtc.HasValue ? ", versendet_am = @versendet_am" : "")}
WHERE id = @id AND firma_id = @firma_id AND status = @erwartet;
SELECT @@ROWCOUNT;";
            cmd.Parameters.AddWithValue("@neu", neuerStatus);
            cmd.Parameters.AddWithValue("@geaendert_am", DateTime.Now);
            cmd.Parameters.AddWithValue("@id", shipmentId);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@erwartet", erwarteterStatus);
            if (versendetAmUtc.HasValue)
                cmd.Parameters.AddWithValue("@versendet_am", versendetAmUtc.Value);
            // SELECT @@ROWCOUNT reports the rows changed by the UPDATE just before it in the same
            // batch.
            var zeilen = Zeilen(await cmd.ExecuteScalarAsync());

            return zeilen > 0;
        }

        public async Task DeleteShipmentAsync(int id)
        {
            // Harte Löschung mit Status‑Plausibilität, darum transaktional.
            // Löschbar ist eine Sendung nur im Entwurf (0) oder im Status Offen (10),
            // ohne Pakete mit gültigem Label und ohne gesperrte Retouren.
            var ctx = GetCtx();
            // All checks and deletes share one transaction so no other writer can slip a change in
            // between check and delete.
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var tx = con.BeginTransaction();
            try
            {
                await using (var statusCmd = con.CreateCommand())
                {
                    statusCmd.Transaction = tx;
                    statusCmd.CommandText = $@"
SELECT TOP 1 status
FROM dbo.[{TblShipment}]
WHERE id = @id AND firma_id = @firma_id;";
                    statusCmd.Parameters.AddWithValue("@id", id);
                    statusCmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    var erg = await statusCmd.ExecuteScalarAsync();
                    // No row for this id and company: roll back and return quietly, so deleting
                    // twice is not an error.
                    if (erg == null || erg == DBNull.Value)
                    {
                        tx.Rollback();
                        return; // nichts geladen — bereits gelöscht.
                    }
                    var status = Convert.ToInt32(erg);
                    // Only status 0 or 10 passes; any other status throws, and the catch below
                    // rolls back.
                    if (status != 0 && status != 10)
                        throw new InvalidOperationException(
                            "Nur Sendungen im Status 'Entwurf' oder 'Offen' können gelöscht werden.");
                }

                await using (var statusCmd = con.CreateCommand())
                {
                    statusCmd.Transaction = tx;
                    // UPDLOCK with HOLDLOCK keeps the matching package rows locked until commit,
                    // so a label cannot be added between this count and the delete. Blank tracking
                    // numbers count as no label and a NULL label_storniert counts as not
                    // cancelled.
                    statusCmd.CommandText = $@"
SELECT COUNT(*)
FROM dbo.[pakete] WITH (UPDLOCK, HOLDLOCK)
WHERE shipment_id = @id
  AND NULLIF(LTRIM(RTRIM(tracking_nummer)), N'') IS NOT NULL
  AND ISNULL(label_storniert, 0) = 0;";
                    statusCmd.Parameters.AddWithValue("@id", id);
                    if (Convert.ToInt32(await statusCmd.ExecuteScalarAsync()) > 0)
                        throw new InvalidOperationException(
                            "Die Sendung hat Pakete mit gültigem Label — erst die Labels stornieren, dann löschen.");
                }

                await using (var statusCmd = con.CreateCommand())
                {
                    statusCmd.Transaction = tx;
                    // Reads every return of this shipment under the same locks, with a 1/0 flag
                    // for an existing stock journal entry (see SqlRetourJournalVorhanden).
                    statusCmd.CommandText = $@"
SELECT r.retour_nr, r.status, r.eingegangen_am,
       CASE WHEN {SqlRetourJournalVorhanden} THEN 1 ELSE 0 END AS journal
FROM dbo.[retour_shipments] r WITH (UPDLOCK, HOLDLOCK)
WHERE r.original_shipment_id = @id AND r.firma_id = @firma_id;";
                    statusCmd.Parameters.AddWithValue("@id", id);
                    statusCmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    string? sperre = null;
                    await using (var r = await statusCmd.ExecuteReaderAsync())
                    {
                        // Stops at the first return for which RetourLoeschSperre gives a message;
                        // a NULL retour_nr is passed as an empty string.
                        while (sperre == null && await r.ReadAsync())
                        {
                            string rn = r.IsDBNull(0) ? "" : r.GetString(0);
                            sperre = RetourLoeschSperre(rn, r.GetInt32(1),
                                r.IsDBNull(2) ? (DateTime?)null : r.GetDateTime(2), r.GetInt32(3) == 1);
                        }
                    }
                    // The reader is already disposed here, so the next command can run on the same
                    // connection.
                    if (sperre != null)
                        throw new InvalidOperationException($"Die Sendung kann nicht gelöscht werden. {sperre}");
                }

                await using (var statusCmd = con.CreateCommand())
                {
                    statusCmd.Transaction = tx;
                    // Deletes children before parents: package positions before packages, return
                    // positions before returns, and the shipment row last. Child tables are
                    // filtered only by shipment_id, since the status query already tied the id to
                    // this company.
                    statusCmd.CommandText = $@"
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
    SELECT id FROM dbo.[retour_shipments] WHERE original_shipment_id = @id AND firma_id = @firma_id
);

DELETE FROM dbo.[retour_shipments]
WHERE original_shipment_id = @id AND firma_id = @firma_id;

DELETE FROM dbo.[shipments]
WHERE id = @id AND firma_id = @firma_id;";
                    statusCmd.Parameters.AddWithValue("@id", id);
                    statusCmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    await statusCmd.ExecuteNonQueryAsync();
                }
                // Nothing is final until this commit; any exception before it reaches the catch.
                await tx.CommitAsync();
            }
            catch
            {
                // Rolls back and rethrows, so the caller sees the original error and no partial
                // deletion stays behind.
                await tx.RollbackAsync();
                throw;
            }
        }

        // ==================================================================
        // ================ SHIPMENT_DOKUMENT‑CRUD ===========================
        // ==================================================================

        public async Task<List<ShipmentDokument>> GetShipmentDokumenteByShipmentIdsAsync(IReadOnlyCollection<int> shipmentIds)
        {
            var list = new List<ShipmentDokument>();
            // A null collection counts as empty, ids of zero or below are dropped and duplicates
            // removed; with no ids left, no connection is opened.
            var ids = (shipmentIds ?? Array.Empty<int>()).Where(id => id > 0).Distinct().ToList();
            if (ids.Count == 0) return list;
            await using var con = _connectionFactory();
            await con.OpenAsync();
            // Batches of 500 keep each statement well under SQL Server's 2100-parameter limit.
            // Example: 1,200 ids run as three queries with 500, 500 and 200 parameters; names
            // restart at @sid0 because each batch uses a new command.
            foreach (var chunk in ids.Chunk(500))
            {
                await using var cmd = con.CreateCommand();
                var ph = new List<string>();
                for (int i = 0; i < chunk.Length; i++)
                {
                    ph.Add("@sid" + i);
                    cmd.Parameters.AddWithValue("@sid" + i, chunk[i]);
                }
                // Placeholders such as @sid0,@sid1 go into the IN list while the values travel as
                // parameters; results of all batches are appended to one list, filtered only by
                // shipment id.
                cmd.CommandText = $@"SELECT * FROM dbo.[{TblShipmentDok}] WHERE shipment_id IN ({string.Join(",", ph)});";
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<ShipmentDokument>(r));
            }
            return list;
        }

        /// <summary>
        /// Filters only by shipment id, with no company condition and no context lookup.
        /// </summary>
        public async Task<List<ShipmentDokument>> GetShipmentDokumenteAsync(int shipmentId)
        {
            var list = new List<ShipmentDokument>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = $@"
SELECT * FROM dbo.[{TblShipmentDok}]
WHERE shipment_id = @sid;";
            cmd.Parameters.AddWithValue("@sid", shipmentId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<ShipmentDokument>(r));
            return list;
        }

        public async Task<ShipmentDokument> AddShipmentDokumentAsync(ShipmentDokument link)
        {
            if (link == null) throw new ArgumentNullException(nameof(link));
            await using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<ShipmentDokument>(con, TblShipmentDok);
            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            // GetCtx runs only after the connection is open, so a missing user id throws at this
            // point; the context goes to the plan's parameter filling.
            plan.FillParams(cmd, link, GetCtx());
            var result = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(link, "Id", Convert.ToInt32(result));
            return link;
        }

        /// <summary>
        /// Removes one link row by its own id; the shipment and document stay, and an unknown id
        /// changes nothing.
        /// </summary>
        public async Task DeleteShipmentDokumentAsync(int id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = $@"DELETE FROM dbo.[{TblShipmentDok}] WHERE id = @id;";
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
