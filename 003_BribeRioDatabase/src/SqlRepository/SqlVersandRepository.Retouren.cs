/*
 * Stores and changes return shipments in SQL Server, always scoped to the firm taken from
 * GetCtx(). Plain reads and writes build their SQL from the live table schema through _builder and
 * SqlModelMapper. Status changes go through RetourBedingtSetzenAsync, a single conditional UPDATE
 * whose WHERE clause only lets a change through from the expected prior state. Reserving a label,
 * entering it and releasing it work as a small state machine around status 5. Deletion, number
 * assignment and goods receipt each run inside one transaction, so their check and their write
 * cannot be split by another workstation.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;                 // Lagerbewegung (Bewegungsjournal)
using BribeRio.SharedModels.Versand;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// SQL-Server-Pendant zu <c>VersandRepository</c>. Schreibt in die Tabelle <c>retour_shipments</c>.
    /// </summary>
    public sealed partial class SqlVersandRepository : IVersandRepository, IVersandKernRepository
    {
        // ------------------------------------------------------------------ Abfrage

        public async Task<List<RetourShipment>> GetRetourShipmentsByOriginalIdAsync(int originalShipmentId)
        {
            // Starts empty, so an unknown original shipment or another firm's rows yield an empty
            // list rather than null.
            var result = new List<RetourShipment>();
            // Each call opens and disposes its own connection from the factory, so no connection
            // state is shared between methods.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // SELECT * statt fester Spaltenliste: das Auto-Command-Pattern hält Code und
            // echtes Schema deckungsgleich, eine hartcodierte Liste liefe zwangsläufig auseinander.
            cmd.CommandText = @"
SELECT * FROM dbo.[" + TblRetour + @"]
WHERE original_shipment_id = @oid AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@oid", originalShipmentId);
            // The firm filter keeps returns of other firms invisible even when the original
            // shipment id matches.
            cmd.Parameters.AddWithValue("@firma_id", GetCtx().firma_id);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                result.Add(SqlModelMapper.Map<RetourShipment>(r));
            return result;
        }

        // ------------------------------------------------------------------ Schreiben  (Auto-Command-Pattern)

        public async Task<RetourShipment> AddRetourShipmentAsync(RetourShipment retour)
        {
            if (retour == null) throw new ArgumentNullException(nameof(retour));
            var ctx = GetCtx();
            // The firm is always overwritten from the context, so a FirmaId set by the caller has
            // no effect.
            retour.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();
            // The insert plan is derived from the table's actual columns on this connection, not
            // from a fixed column list.
            var plan = await _builder.BuildInsertAsync<RetourShipment>(con, TblRetour);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, retour, ctx);
            // The plan's SQL returns the new key as a single scalar, which is then written back
            // into the passed object.
            var id = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(retour, "Id", Convert.ToInt32(id));
            return retour;
        }

        /// <summary>
        /// Writes every planned column of the return, matching the row on id and firma_id so a row
        /// of another firm can never be hit; it returns the same instance it received.
        /// </summary>
        public async Task<RetourShipment> UpdateRetourShipmentAsync(RetourShipment retour)
        {
            if (retour == null) throw new ArgumentNullException(nameof(retour));
            var ctx = GetCtx();
            retour.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<RetourShipment>(con, TblRetour, "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            // The id passed here fills the key parameter of the WHERE clause, separate from the
            // column values.
            plan.FillParams(cmd, retour, ctx, retour.Id);
            await cmd.ExecuteNonQueryAsync();
            return retour;
        }

        /// <summary>
        /// Warum eine Retoure nicht gelöscht werden darf — <c>null</c> heißt „löschen".
        /// </summary>
        internal static string RetourLoeschSperre(string retourNr, int status, DateTime? eingegangenAm, bool journalVorhanden, string? trackingNummer = null)
        {
            // Checks run in a fixed order and the first match wins. For example, a completed
            // return that also has eingegangenAm set reports the booked goods receipt, not the
            // completed state.
            if (eingegangenAm.HasValue || status == (int)RetourStatus.Eingegangen)
                return $"Der Wareneingang der Retoure {retourNr} ist gebucht — sie kann nicht mehr gelöscht werden.";

            // A journal line with this return's reference but no receipt date points to an
            // interrupted booking, so deleting would orphan those stock movements.
            if (journalVorhanden)
                return $"Für die Retoure {retourNr} stehen schon Zeilen „Retoure {retourNr}\" im Lagerjournal (abgebrochene Buchung) — " +
                       "sie kann nicht gelöscht werden. Bitte das Journal prüfen.";

            // Status LabelWirdErstellt means a label request may already have succeeded at the
            // carrier, so the reservation must be resolved first.
            if (status == (int)RetourStatus.LabelWirdErstellt)
                return $"Für die Retoure {retourNr} wird gerade ein Retourenlabel erstellt oder das Ergebnis ist unbekannt — " +
                       "erst im DHL-Portal prüfen und die Reservierung lösen.";

            if (status == (int)RetourStatus.Abgeschlossen)
                return $"Die Retoure {retourNr} ist abgeschlossen — sie kann nicht mehr gelöscht werden.";

            // Statuses outside this allow-list are refused outright, so a new enum value is
            // blocked until it is added here and to the DELETE condition.
            if (status is not ((int)RetourStatus.Erstellt or (int)RetourStatus.LabelErstellt
                  or (int)RetourStatus.Versendet or (int)RetourStatus.Storniert))
                return $"Die Retoure {retourNr} hat den Status {status} — Löschen ist nicht vorgesehen.";

            // Ein Retourenlabel ist eine bezahlte Sendung — das Paket des Kunden kann schon
            // unterwegs sein und läuft mit der Referenz dieser Nummer auf. Die Zeile darf dann nicht
            // verschwinden, ihre Nummer bleibt belegt; storniert wird stattdessen.
            if (!string.IsNullOrWhiteSpace(trackingNummer))
                return $"Für die Retoure {retourNr} besteht ein Retourenlabel (Sendungsnummer {trackingNummer.Trim()}) — ein Paket mit " +
                       $"der Referenz {retourNr} kann noch unterwegs sein. Sie wird deshalb nicht gelöscht, sondern storniert; " +
                       "ihre Nummer bleibt belegt.";

            // Null is the only result that allows deletion; DeleteRetourShipmentAsync treats any
            // other value as the error message.
            return null;
        }

        /// <summary>
        /// Deletes a return only if RetourLoeschSperre allows it, repeating the same rule in the
        /// DELETE itself; a missing id counts as success.
        /// </summary>
        public async Task DeleteRetourShipmentAsync(int id)
        {
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Prüfen und Löschen in EINER Transaktion.
            using var tx = con.BeginTransaction();
            // Any exception, including a refused deletion, reaches the catch block, which rolls
            // back the transaction.
            try
            {
                // sperre stays null and vorhanden false when no row of this firm matches the id.
                string? sperre = null;
                bool vorhanden = false;

                using (var leser = con.CreateCommand())
                {
                    // Commands on a connection with an open transaction must be enlisted in it,
                    // otherwise SqlClient rejects them.
                    leser.Transaction = tx;
                    // UPDLOCK/HOLDLOCK: die Zeile und ihre (Nicht-)Buchung bleiben bis zum Commit gesperrt.
                    leser.CommandText = @"
SELECT r.retour_nr, r.status, r.eingegangen_am,
       CASE WHEN EXISTS (SELECT 1 FROM dbo.[" + TblLagerbewegung + @"] b WHERE b.firma_id = r.firma_id AND b.referenz = N'Retoure ' + r.retour_nr) THEN 1 ELSE 0 END AS journal,
       r.tracking_nummer
FROM dbo.[" + TblRetour + @"] r WITH (UPDLOCK, HOLDLOCK)
WHERE r.id = @id AND r.firma_id = @firma_id;";
                    leser.Parameters.AddWithValue("@id", id);
                    leser.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    using var r = await leser.ExecuteReaderAsync();
                    // At most one row can match, because the query filters on id together with
                    // firma_id.
                    if (await r.ReadAsync())
                    {
                        vorhanden = true;
                        // A null retour_nr is passed as an empty string, so the messages still
                        // format. Column 3 is the 0/1 flag computed by the EXISTS subquery.
                        sperre = RetourLoeschSperre(r.IsDBNull(0) ? "" : r.GetString(0), r.GetInt32(1),
                            r.IsDBNull(2) ? null : r.GetDateTime(2), r.GetInt32(3) == 1,
                            r.IsDBNull(4) ? null : r.GetString(4));
                    }
                }

                // Committing here releases the locks taken by the SELECT; repeated deletes of the
                // same id are harmless.
                if (!vorhanden) { tx.Commit(); return; }          // nichts zu löschen — idempotent
                // Throwing with the refusal text rolls back the transaction, so nothing is
                // changed.
                if (sperre != null) throw new InvalidOperationException(sperre);

                // The position rows are deleted first. If the guarded DELETE then removes no
                // header row, the rollback restores those positions as well.
                using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                // Die Bedingung schützt gegen ein Rennen zwischen Lese- und Schreibschritt
                // (zweiter Arbeitsplatz); 0 Zeilen → Transaktion zurückrollen, nichts gelöscht.
                // Die Bedingung spiegelt RetourLoeschSperre.
                cmd.CommandText = @"
DELETE FROM dbo.[retour_positionen] WHERE retour_shipment_id = @id;
DELETE r FROM dbo.[retour_shipments] r
WHERE r.id = @id AND r.firma_id = @firma_id AND r.eingegangen_am IS NULL AND r.status IN (0, 10, 20, 99) AND NULLIF(LTRIM(RTRIM(r.tracking_nummer)), N'') IS NULL AND NOT EXISTS (SELECT 1 FROM dbo.[" + TblLagerbewegung + @"] b WHERE b.firma_id = r.firma_id AND b.referenz = N'Retoure ' + r.retour_nr);
SELECT @@ROWCOUNT;";
                // Only @id and @firma_id are bound; the status codes and the journal check are
                // written into the SQL text itself.
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                // Zeilen turns a null or DBNull result into 0, so a missing rowcount is also
                // treated as a lost race.
                if (Zeilen(await cmd.ExecuteScalarAsync()) == 0)
                    throw new InvalidOperationException(
                        "Die Retoure wurde inzwischen an einem anderen Arbeitsplatz geändert — bitte die Liste aktualisieren.");

                // Commit makes the position and header deletes visible together and releases the
                // update locks.
                tx.Commit();
            }
            catch
            {
                // Rollback may throw InvalidOperationException if the transaction is already
                // finished or the connection has dropped; that is swallowed so the original
                // exception is rethrown.
                try { tx.Rollback(); } catch (InvalidOperationException) { }   // Verbindung ggf. schon weg
                throw;
            }
        }

        /// <summary>
        /// Retourennummer serverseitig fortlaufend vergeben — Transaktionssperre
        /// (applock) + MAX + INSERT in EINER Transaktion; zwei Arbeitsplätze erhalten nie dieselbe
        /// Nummer. Die Nummer wird in die Zeile geschrieben und mit der Retoure zurückgegeben.
        /// </summary>
        public async Task<RetourShipment> AddRetourShipmentMitNaechsterNummerAsync(RetourShipment retour, string nummernPraefix)
        {
            // A blank prefix is rejected, because the LIKE pattern would then match every return
            // number of the firm.
            if (retour == null) throw new ArgumentNullException(nameof(retour));
            if (string.IsNullOrWhiteSpace(nummernPraefix)) throw new ArgumentException("Präfix fehlt.", nameof(nummernPraefix));

            var ctx = GetCtx();
            // The firm is fixed before locking, because both the lock name and the MAX query
            // depend on it.
            retour.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var tx = con.BeginTransaction();
            try
            {
                // The applock is owned by the transaction, so commit or rollback releases it;
                // there is no separate release call.
                using (var sperre = con.CreateCommand())
                {
                    sperre.Transaction = tx;
                    // Anwendungssperre (applock) je Firma bis zum Ende der Transaktion: solange sie
                    // gehalten wird, vergibt kein zweiter Arbeitsplatz eine Nummer derselben Firma.
                    sperre.CommandText = @"
DECLARE @ergebnis INT;
EXEC @ergebnis = sp_getapplock @Resource = @ressource, @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 15000;
SELECT @ergebnis;";
                    // One lock resource per firm, for example "BribeRio.RetourNr.Firma.7".
                    // Invariant culture keeps the text identical on every workstation.
                    sperre.Parameters.AddWithValue("@ressource", "BribeRio.RetourNr.Firma." + ctx.firma_id.ToString(CultureInfo.InvariantCulture));
                    // sp_getapplock returns 0 or 1 on success and a negative value on timeout,
                    // cancellation, deadlock or error. After 15 seconds of waiting the caller gets
                    // the retry message.
                    if (Zeilen(await sperre.ExecuteScalarAsync()) < 0)
                        throw new InvalidOperationException("Die Retourennummer konnte nicht vergeben werden — ein anderer Arbeitsplatz legt gerade eine Retoure an. Bitte erneut versuchen.");
                }

                // hoechste becomes 0 when the firm has no matching number yet, because MAX over no
                // rows is NULL and Zeilen maps NULL to 0.
                int hoechste;
                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // MAX über alle Zeilen des Nummernkreises — vergebene Nummern werden nie wiederverwendet.
                    cmd.CommandText = @"
SELECT MAX(TRY_CAST(SUBSTRING(retour_nr, LEN(@praefix) + 1, 20) AS INT))
FROM dbo.[" + TblRetour + @"]
WHERE firma_id = @firma_id AND retour_nr LIKE @muster ESCAPE N'\';";
                    // The digits are read from position LEN(prefix)+1 onward. TRY_CAST turns
                    // non-numeric suffixes into NULL, which MAX ignores, so foreign formats under
                    // the same prefix do not break numbering.
                    cmd.Parameters.AddWithValue("@praefix", nummernPraefix);
                    // Muster so: der Praefix als Wort, Platzhalterzeichen darin wörtlich
                    cmd.Parameters.AddWithValue("@muster", LikeAnfang(nummernPraefix));
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    // The highest number is read while the applock is held, so no other
                    // workstation of this firm can insert in between.
                    hoechste = Zeilen(await cmd.ExecuteScalarAsync());
                }

                // Mindestens fünf Stellen, danach wächst die Stellenzahl.
                retour.RetourNr = nummernPraefix + (hoechste + 1).ToString("D5", CultureInfo.InvariantCulture);

                // Passing tx lets the plan read the schema on the same connection while the
                // transaction is open.
                var plan = await _builder.BuildInsertAsync<RetourShipment>(con, TblRetour, tx);
                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = plan.Sql;
                    plan.FillParams(cmd, retour, ctx);
                    var id = await cmd.ExecuteScalarAsync();
                    // The commit comes before the id is set on the object, so a failed commit
                    // leaves the caller's Id untouched.
                    tx.Commit();
                    SqlModelMapper.TrySet(retour, "Id", Convert.ToInt32(id));
                }
                return retour;
            }
            catch
            {
                // The rollback also releases the applock, because the lock belongs to the
                // transaction.
                try { tx.Rollback(); } catch (InvalidOperationException) { }   // Verbindung ggf. schon weg
                throw;
            }
        }

        /// <summary>
        /// Reserves label creation by moving status 0 to 5, only while no goods receipt and no
        /// tracking number exist. False means another workstation got there first or the state does
        /// not fit.
        /// </summary>
        public Task<bool> RetourLabelReservierenAsync(int id) =>
            RetourBedingtSetzenAsync(id, @"status = 5",
                "r.status = 0 AND r.eingegangen_am IS NULL AND NULLIF(LTRIM(RTRIM(r.tracking_nummer)), N'') IS NULL");

        public Task<bool> RetourLabelEintragenAsync(int id, string trackingNummer, byte[] labelPdf)
        {
            // Erfolg verlangt eine nicht-leere Sendungsnummer.
            if (string.IsNullOrWhiteSpace(trackingNummer))
                throw new ArgumentException("Ohne Sendungsnummer gibt es kein Retourenlabel.", nameof(trackingNummer));
            // Delegates to the full overload, which repeats the tracking-number check.
            return RetourLabelEintragenAsync(id, new RetourLabelEintrag { TrackingNummer = trackingNummer, LabelPdf = labelPdf });
        }

        /// <summary>
        /// Trägt das erstellte Retourenlabel ein (Status 5→10). Die optionalen Labelspalten werden
        /// nur geschrieben, wenn die Tabelle sie tatsächlich hat.
        /// </summary>
        public async Task<bool> RetourLabelEintragenAsync(int id, RetourLabelEintrag eintrag)
        {
            // The tracking number is required here too, because this overload can be called
            // directly with a filled entry.
            if (eintrag == null) throw new ArgumentNullException(nameof(eintrag));
            if (string.IsNullOrWhiteSpace(eintrag.TrackingNummer))
                throw new ArgumentException("Ohne Sendungsnummer gibt es kein Retourenlabel.", nameof(eintrag));

            // The column set is read on its own short connection, before the conditional UPDATE
            // opens another one.
            IReadOnlySet<string> spalten;
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                spalten = await _builder.SpaltenAsync(con, TblRetour);
            }

            // These three columns are always written and are expected to exist in every table
            // version.
            var set = new System.Text.StringBuilder(@"status = 10, tracking_nummer = @tracking, label_pdf_bytes = @pdf");

            // Only the names in RetourLabelSpalten278 that the table really has are kept, compared
            // case-insensitively, so the SET clause and the parameters below cover the same
            // columns.
            var vorhandeneNeuspalten = new HashSet<string>(RetourLabelSpalten278.Where(spalten.Contains), StringComparer.OrdinalIgnoreCase);

            if (vorhandeneNeuspalten.Contains("label_zpl")) set.Append(", label_zpl = @zpl");
            if (vorhandeneNeuspalten.Contains("qr_code_png")) set.Append(", qr_code_png = @qr");
            if (vorhandeneNeuspalten.Contains("qr_link")) set.Append(", qr_link = @qrlink");
            if (vorhandeneNeuspalten.Contains("qr_gueltig_bis")) set.Append(", qr_gueltig_bis = @qrbis");
            if (vorhandeneNeuspalten.Contains("internationale_sendungsnummer")) set.Append(", internationale_sendungsnummer = @intnr");

            // Only a reserved row without a tracking number matches, so a second entry for the
            // same return returns false instead of overwriting the first label.
            return await RetourBedingtSetzenAsync(id, set.ToString(),
                "r.status = 5 AND NULLIF(LTRIM(RTRIM(r.tracking_nummer)), N'') IS NULL",
                cmd =>
                {
                    // The tracking number is trimmed and bound as NVarChar(100).
                    cmd.Parameters.Add("@tracking", System.Data.SqlDbType.NVarChar, 100).Value = eintrag.TrackingNummer.Trim();
                    // A null or zero-length PDF is stored as NULL, not as an empty binary value.
                    cmd.Parameters.Add("@pdf", System.Data.SqlDbType.VarBinary, -1).Value =
                        eintrag.LabelPdf is { Length: > 0 } pdf ? eintrag.LabelPdf : DBNull.Value;
                    if (vorhandeneNeuspalten.Contains("label_zpl"))
                        cmd.Parameters.Add("@zpl", System.Data.SqlDbType.NVarChar, -1).Value =
                            string.IsNullOrWhiteSpace(eintrag.LabelZpl) ? DBNull.Value : eintrag.LabelZpl;
                    if (vorhandeneNeuspalten.Contains("qr_code_png"))
                        cmd.Parameters.Add("@qr", System.Data.SqlDbType.VarBinary, -1).Value =
                            eintrag.QrCodePng is { Length: > 0 } qr ? eintrag.QrCodePng : DBNull.Value;
                    if (vorhandeneNeuspalten.Contains("qr_link"))
                        cmd.Parameters.Add("@qrlink", System.Data.SqlDbType.NVarChar, -1).Value =
                            string.IsNullOrWhiteSpace(eintrag.QrLink) ? DBNull.Value : eintrag.QrLink.Trim();
                    // Only the date part of QrGueltigBis is passed, matching the Date parameter
                    // type.
                    if (vorhandeneNeuspalten.Contains("qr_gueltig_bis"))
                        cmd.Parameters.Add("@qrbis", System.Data.SqlDbType.Date).Value = Db(eintrag.QrGueltigBis?.Date);
                    if (vorhandeneNeuspalten.Contains("internationale_sendungsnummer"))
                        cmd.Parameters.Add("@intnr", System.Data.SqlDbType.NVarChar, 100).Value =
                            string.IsNullOrWhiteSpace(eintrag.InternationaleSendungsnummer) ? DBNull.Value : eintrag.InternationaleSendungsnummer.Trim();
                });
        }

        /// <summary>
        /// Nachreservierung, deren Ergebnis unbekannt ist, wieder freigeben (Status 5→0 nur,
        /// solange noch kein Label eingetragen ist).
        /// </summary>
        public Task<bool> RetourLabelFreigebenAsync(int id) => RetourBedingtSetzenAsync(id, "status = 0",
            "r.status = 5 AND NULLIF(LTRIM(RTRIM(r.tracking_nummer)), N'') IS NULL");

        /// <summary>
        /// Handles the generic status changes. The allowed prior statuses become an IN list, and
        /// the new status is bound as a parameter.
        /// </summary>
        public Task<bool> RetourStatusSetzenWennAsync(int id, RetourStatus neuerStatus, IReadOnlyCollection<RetourStatus> erlaubteVorher)
        {
            // An empty list would produce "IN ()", which is invalid SQL, so it is rejected up
            // front.
            if (erlaubteVorher == null || erlaubteVorher.Count == 0)
                throw new ArgumentException("Mindestens ein erlaubter Vorher-Status.", nameof(erlaubteVorher));
            // 5 (Nachreservierung), 10 (Label erstellt) und 30 (Wareneingang) haben je einen eigenen
            // Übergang mit eigenen Seiteneffekten — dieser kennt die nicht.
            if (neuerStatus == RetourStatus.LabelWirdErstellt || neuerStatus == RetourStatus.LabelErstellt
                || neuerStatus == RetourStatus.Eingegangen)
                throw new ArgumentException($"{neuerStatus} hat einen eigenen Übergang.", nameof(neuerStatus));
            // The values are enum integers formatted with the invariant culture, so inlining them
            // as text is predictable; duplicates are removed, and 10, 20 and 10 become "10, 20".
            var vorher = string.Join(", ", erlaubteVorher.Distinct().Select(s => ((int)s).ToString(CultureInfo.InvariantCulture)));
            return RetourBedingtSetzenAsync(id, "status = @neu",
                $"r.status IN ({vorher})",
                cmd => cmd.Parameters.AddWithValue("@neu", (int)neuerStatus));
        }

        /// <summary>
        /// Statuswechsel und Bewegungsjournal eines Wareneingangs in
        /// EINER Transaktion.
        /// Bedingung: noch nicht eingegangen UND noch keine Journalzeile — kein
        /// zweites Mal bucht, wer gerade gebucht hat.
        /// </summary>
        public async Task<bool> RetourWareneingangBuchenAtomarAsync(int id, IReadOnlyList<Lagerbewegung> zeilen, DateTime zeitpunktUtc)
        {
            // A goods receipt without any journal line is rejected before a connection is opened.
            if (zeilen == null || zeilen.Count == 0)
                throw new ArgumentException("Ohne Journalzeile kein Wareneingang.", nameof(zeilen));

            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var tx = con.BeginTransaction();

            try
            {
                string? retourNr;
                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The status change and the reading of the number happen in one batch. The NOT
                    // EXISTS check stops a second booking once journal lines exist.
                    cmd.CommandText = @"
UPDATE r SET status = 30, eingegangen_am = @zeitpunkt
FROM dbo.[" + TblRetour + @"] r
WHERE r.id = @id AND r.firma_id = @firma_id
  AND r.status IN (0, 10, 20, 99) AND r.eingegangen_am IS NULL
  AND NOT EXISTS (SELECT 1 FROM dbo.[" + TblLagerbewegung + @"] b WHERE b.firma_id = r.firma_id AND b.referenz = N'Retoure ' + r.retour_nr);
IF @@ROWCOUNT = 0
    SELECT CAST(NULL AS NVARCHAR(50));
ELSE
    SELECT retour_nr FROM dbo.[" + TblRetour + @"] WHERE id = @id AND firma_id = @firma_id;";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    // DateTime2 keeps the full precision of the UTC timestamp.
                    cmd.Parameters.Add("@zeitpunkt", System.Data.SqlDbType.DateTime2).Value = zeitpunktUtc;
                    var scalar = await cmd.ExecuteScalarAsync();
                    // A NULL result means the UPDATE matched no row, because the return is
                    // missing, in the wrong status or already booked.
                    retourNr = scalar == null || scalar == DBNull.Value ? null : (string)scalar;
                }

                if (retourNr == null)
                {
                    // Bereits gebucht oder erledigt: zurückrollen, false — der Aufrufer soll das sagen.
                    tx.Rollback();
                    // False is returned after rollback, so the caller can report the booking as
                    // already done.
                    return false;
                }

                // Journalzeilen tragen „Retoure <Nr>". Der Aufrufer setzt sie vor dem Aufruf.
                var erwarteteReferenz = "Retoure " + retourNr;
                // The reference check needs the return number, which is only known after the
                // UPDATE; a mismatch throws and the rollback undoes the status change.
                if (zeilen.Any(z => z == null || !string.Equals(z.Referenz, erwarteteReferenz, StringComparison.Ordinal)))
                    throw new InvalidOperationException($"Jede Journalzeile des Wareneingangs muss die Referenz „{erwarteteReferenz}\" tragen.");

                // One insert plan is built inside the transaction and reused for every journal
                // line.
                var plan = await _builder.BuildInsertAsync<Lagerbewegung>(con, TblLagerbewegung, tx);
                var neueIds = new List<int>(zeilen.Count);
                foreach (var z in zeilen)
                {
                    z.FirmaId = ctx.firma_id;
                    // UserId is set only if Lagerbewegung has such a property, because TrySet sets
                    // the member by name.
                    SqlModelMapper.TrySet(z, "UserId", ctx.UserId);
                    using var cmd = con.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = plan.Sql;
                    plan.FillParams(cmd, z, ctx);
                    // New ids are collected in input order so they can be assigned to the same
                    // lines after commit.
                    neueIds.Add(Convert.ToInt32(await cmd.ExecuteScalarAsync()));
                }
                // Status, receipt date and every journal line become visible together, or nothing
                // does.
                tx.Commit();

                // Die neuen Bewegungsnummern in die Zeilen des Aufrufers zurücktragen.
                for (int i = 0; i < zeilen.Count; i++)
                    SqlModelMapper.TrySet(zeilen[i], "Id", neueIds[i]);

                // True is returned only after the commit, with every line's Id filled in.
                return true;
            }
            catch
            {
                try { tx.Rollback(); } catch (InvalidOperationException) { }   // Verbindung ggf. schon weg
                throw;
            }
        }

        /// <summary>
        /// Setzt Status (+Zusatzfelder) einer Retoure nur, wenn die Bedingung zutrifft — gemeinsame
        /// WHERE-Absicherung aller Statusübergänge.
        /// </summary>
        private async Task<bool> RetourBedingtSetzenAsync(int id, string setzen, string bedingung, Action<SqlCommand>? parameter = null)
        {
            // Every status transition in this file runs through this single UPDATE, which always
            // includes the firm filter.
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // setzen and bedingung are inserted as SQL text, so callers pass fixed fragments and
            // bind any values through the parameter callback.
            cmd.CommandText = $@"
UPDATE r SET {setzen}
FROM dbo.[{TblRetour}] r
WHERE r.id = @id AND r.firma_id = @firma_id AND ({bedingung});
SELECT @@ROWCOUNT;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            // The callback adds the parameters that the setzen and bedingung fragments refer to.
            parameter?.Invoke(cmd);
            // A row count of 0 means the condition did not hold, and that is reported as false
            // rather than as an exception.
            return Zeilen(await cmd.ExecuteScalarAsync()) > 0;
        }

        /// <summary>
        /// Treats a null result from ExecuteScalar and a SQL NULL alike as 0.
        /// </summary>
        private static int Zeilen(object? wert) =>
            wert is null || wert == DBNull.Value ? 0 : Convert.ToInt32(wert, CultureInfo.InvariantCulture);

        /// <summary>Likemuster für „Muster als Wort": \ % _ [ werden wörtlich behandelt.</summary>
        private static string LikeAnfang(string praefix) =>
            praefix.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_").Replace("[", @"\[") + "%";
    }
}
