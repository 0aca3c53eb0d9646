/*
 * Manages the run cards (Laufkarten) of repair orders in SQL Server, with every query limited to
 * the company id returned by GetCtx. ErstelleFolgelaufkarteAsync replaces a deactivated card in
 * one serializable transaction. It archives the old number in the register table
 * MV_ReparaturLaufkarten, takes the next per-year sequence number, inserts the new register row,
 * points the repair at it, logs a time event and seeds a work report through a stored procedure.
 * Deactivation and reactivation toggle the deactivation fields on the repair and log matching
 * events. Private helpers normalise numbers and parse or build the PREFIX-YEAR-NNNN format. The
 * add, update and set-if-empty methods store card numbers in the same normalised form.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System.Data;
using Enums = BribeRio.SharedModels.Enums;

namespace BribeRio.Database.SqlRepository
{
    public partial class SqlMaschinenverwaltungRepository : IMaschinenverwaltungRepository
    {
        /// <summary>
        /// Returns null when the id is not positive, the repair is not found for the company, is
        /// not marked deactivated, or has no card number. Throws when the latest work report is
        /// already finished. Any return or throw before the final commit disposes the transaction
        /// uncommitted, so none of the archive or insert writes persist.
        /// </summary>
        public async Task<ReparaturLaufkarte?> ErstelleFolgelaufkarteAsync(
            int reparaturId,
            string praefix,
            string? benutzerName = null)
        {
            if (reparaturId <= 0) return null;

            var ctx = GetCtx();
            // One timestamp is shared by the archive row, new card, repair update and event so
            // they line up. Its year also picks the sequence range: a call just after New Year
            // numbers the new card under the new year even if the old card has the previous year.
            var zeitpunkt = DateTime.Now;
            var actor = benutzerName?.Trim() ?? "";
            // Normalised before the connection opens, so an invalid prefix throws
            // ArgumentException without touching the database.
            var normalisiertesPraefix = NormalisiereFolgelaufkartenPraefix(praefix);

            using var con = _connectionFactory();
            await con.OpenAsync();
            // Serializable isolation together with the UPDLOCK, HOLDLOCK hints below holds row and
            // range locks until commit. Two concurrent calls therefore cannot read the same
            // MAX(lfd_nr) and issue duplicate numbers.
            using var tx = con.BeginTransaction(IsolationLevel.Serializable);

            Reparatur? reparatur;
            using (var read = con.CreateCommand())
            {
                read.Transaction = tx;
                // The update lock on the repair row makes a second concurrent follow-up request
                // for the same repair wait until this transaction ends.
                read.CommandText = @"
SELECT TOP 1 *
FROM dbo.MV_Reparaturen WITH (UPDLOCK, HOLDLOCK)
WHERE id = @id
  AND firma_id = @firma_id;";
                read.Parameters.AddWithValue("@id", reparaturId);
                read.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                await using var reader = await read.ExecuteReaderAsync();
                reparatur = await reader.ReadAsync() ? SqlModelMapper.Map<Reparatur>(reader) : null;
            }

            // Only a deactivated card that actually has a number can be replaced; anything else
            // yields null and nothing is written.
            if (reparatur == null
                || !reparatur.LaufkarteDeaktiviert
                || string.IsNullOrWhiteSpace(reparatur.LaufkartenNr))
                return null;

            int? letzterArbeitsberichtId = null;
            using (var read = con.CreateCommand())
            {
                read.Transaction = tx;
                // The newest report is chosen by generation first, then id, so a higher generation
                // wins even when it has a lower id.
                read.CommandText = @"
SELECT TOP 1 id, status, ergebnis
FROM dbo.arbeitsberichte WITH (UPDLOCK, HOLDLOCK)
WHERE firma_id = @firma_id AND reparatur_id = @reparatur_id
ORDER BY generation DESC, id DESC;";
                read.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                read.Parameters.AddWithValue("@reparatur_id", reparaturId);
                await using var reader = await read.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    letzterArbeitsberichtId = Convert.ToInt32(reader["id"]);
                    var status = Convert.ToInt32(reader["status"]);
                    // The report counts as finished if ergebnis is 1, or if status is 2 or 4;
                    // either case blocks a new card.
                    var ergebnis = Convert.ToInt32(reader["ergebnis"]) == 1
                        || status is 2 or 4;
                    if (ergebnis)
                        throw new InvalidOperationException(
                            "Der Serviceauftrag ist bereits vollständig abgeschlossen. Eine neue Laufkarte ist nicht möglich.");
                }
            }

            // The old number is compared and stored upper-cased and trimmed, matching how the
            // other methods save numbers.
            var alteLaufkartenNr = NormalisiereLaufkartenNr(reparatur.LaufkartenNr);
            // Gives the register year and sequence of the old card; if the number does not parse,
            // the sequence becomes the negative repair id.
            BestimmeRegisterNummer(reparatur, out var alteJahr, out var alteLfd);

            using (var archive = con.CreateCommand())
            {
                archive.Transaction = tx;
                // Upsert of the old card into the register: an existing row is updated, otherwise
                // a row is inserted. In both cases it is stamped as replaced at this call's time
                // by this actor. erstellt_am is only written on the insert path, so an existing
                // row keeps its original creation time.
                archive.CommandText = @"
IF EXISTS
(
    SELECT 1
    FROM dbo.MV_ReparaturLaufkarten WITH (UPDLOCK, HOLDLOCK)
    WHERE firma_id = @firma_id
      AND laufkarten_nr = @alte_laufkarten_nr
)
BEGIN
    UPDATE dbo.MV_ReparaturLaufkarten
       SET reparatur_id = @reparatur_id,
           jahr = @altes_jahr,
           lfd_nr = @alte_lfd_nr,
           letzter_druck_am = @letzter_druck_am,
           druck_anzahl = @druck_anzahl,
           deaktiviert_am = @deaktiviert_am,
           deaktiviert_von = @deaktiviert_von,
           ersetzt_am = @zeitpunkt,
           ersetzt_von = @ersetzt_von
     WHERE firma_id = @firma_id
       AND laufkarten_nr = @alte_laufkarten_nr;
END
ELSE
BEGIN
    INSERT INTO dbo.MV_ReparaturLaufkarten
        (firma_id, reparatur_id, laufkarten_nr, jahr, lfd_nr, erstellt_am,
         letzter_druck_am, druck_anzahl, deaktiviert_am, deaktiviert_von,
         ersetzt_am, ersetzt_von)
    VALUES
        (@firma_id, @reparatur_id, @alte_laufkarten_nr, @altes_jahr, @alte_lfd_nr,
         @erstellt_am, @letzter_druck_am, @druck_anzahl, @deaktiviert_am, @deaktiviert_von,
         @zeitpunkt, @ersetzt_von);
END";
                archive.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                archive.Parameters.AddWithValue("@reparatur_id", reparaturId);
                archive.Parameters.AddWithValue("@alte_laufkarten_nr", alteLaufkartenNr);
                archive.Parameters.AddWithValue("@altes_jahr", alteJahr);
                archive.Parameters.AddWithValue("@alte_lfd_nr", alteLfd);
                // Creation time falls back from card creation to first print to repair creation,
                // the same chain BestimmeRegisterNummer uses for the year.
                archive.Parameters.AddWithValue("@erstellt_am",
                    (object?)reparatur.LaufkarteErstelltAm
                    ?? reparatur.BegleitkarteGedrucktAm
                    ?? reparatur.ErstelltAm);
                archive.Parameters.AddWithValue("@letzter_druck_am",
                    (object?)reparatur.BegleitkarteGedrucktAm ?? DBNull.Value);
                // Carries the print count into the archive, because the repair's own count is
                // reset to 0 further down.
                archive.Parameters.AddWithValue("@druck_anzahl",
                    BestimmeDruckAnzahl(reparatur));
                archive.Parameters.AddWithValue("@deaktiviert_am",
                    (object?)reparatur.LaufkarteDeaktiviertAm ?? DBNull.Value);
                archive.Parameters.AddWithValue("@deaktiviert_von",
                    reparatur.LaufkarteDeaktiviertVon ?? "");
                archive.Parameters.AddWithValue("@zeitpunkt", zeitpunkt);
                archive.Parameters.AddWithValue("@ersetzt_von", actor);
                await archive.ExecuteNonQueryAsync();
            }

            int neueLfd;
            using (var nextNo = con.CreateCommand())
            {
                nextNo.Transaction = tx;
                // Next number is the highest positive lfd_nr of the current year plus one;
                // negative fallback numbers count as 0. Example: rows 3, 7 and -42 give 8; no rows
                // for the year give 1.
                nextNo.CommandText = @"
SELECT ISNULL(MAX(CASE WHEN lfd_nr > 0 THEN lfd_nr ELSE 0 END), 0) + 1
FROM dbo.MV_ReparaturLaufkarten WITH (UPDLOCK, HOLDLOCK)
WHERE firma_id = @firma_id
  AND jahr = @jahr;";
                nextNo.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                nextNo.Parameters.AddWithValue("@jahr", zeitpunkt.Year);

                neueLfd = Convert.ToInt32(await nextNo.ExecuteScalarAsync());
            }

            string neueLaufkartenNr = BaueLaufkartenNr(normalisiertesPraefix, zeitpunkt.Year, neueLfd);
            // Case-insensitive guard that keeps incrementing until the generated number differs
            // from the archived one, so the old number is never reissued to the same repair.
            while (string.Equals(neueLaufkartenNr, alteLaufkartenNr, StringComparison.OrdinalIgnoreCase))
            {
                neueLfd++;
                neueLaufkartenNr = BaueLaufkartenNr(normalisiertesPraefix, zeitpunkt.Year, neueLfd);
            }

            ReparaturLaufkarte? neueLaufkarte;
            using (var insert = con.CreateCommand())
            {
                insert.Transaction = tx;
                // The new register row starts unprinted and not deactivated. OUTPUT INSERTED.*
                // returns it so its generated Id can be passed to the stored procedure.
                insert.CommandText = @"
INSERT INTO dbo.MV_ReparaturLaufkarten
    (firma_id, reparatur_id, laufkarten_nr, jahr, lfd_nr, erstellt_am,
     letzter_druck_am, druck_anzahl, deaktiviert_am, deaktiviert_von,
     ersetzt_am, ersetzt_von)
OUTPUT INSERTED.*
VALUES
    (@firma_id, @reparatur_id, @neue_laufkarten_nr, @jahr, @lfd_nr, @zeitpunkt,
     NULL, 0, NULL, '', NULL, '');";
                insert.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                insert.Parameters.AddWithValue("@reparatur_id", reparaturId);
                insert.Parameters.AddWithValue("@neue_laufkarten_nr", neueLaufkartenNr);
                insert.Parameters.AddWithValue("@jahr", zeitpunkt.Year);
                insert.Parameters.AddWithValue("@lfd_nr", neueLfd);
                insert.Parameters.AddWithValue("@zeitpunkt", zeitpunkt);
                await using var reader = await insert.ExecuteReaderAsync();
                neueLaufkarte = await reader.ReadAsync()
                    ? SqlModelMapper.Map<ReparaturLaufkarte>(reader)
                    : null;
            }

            if (neueLaufkarte == null)
                throw new InvalidOperationException("Die neue Folgelaufkarte konnte nicht registriert werden.");

            using (var update = con.CreateCommand())
            {
                update.Transaction = tx;
                // Points the repair at the new number and clears print and deactivation state,
                // which makes the repair active again. A row count other than 1 throws and rolls
                // everything back.
                update.CommandText = @"
UPDATE dbo.MV_Reparaturen
SET laufkarten_nr = @neue_laufkarten_nr,
    laufkarte_erstellt_am = @zeitpunkt,
    begleitkarte_gedruckt_am = NULL,
    laufkarte_druck_anzahl = 0,
    laufkarte_deaktiviert_am = NULL,
    laufkarte_deaktiviert_von = '',
    geaendert_am = @zeitpunkt
WHERE id = @id
  AND firma_id = @firma_id;";
                update.Parameters.AddWithValue("@id", reparaturId);
                update.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                update.Parameters.AddWithValue("@neue_laufkarten_nr", neueLaufkartenNr);
                update.Parameters.AddWithValue("@zeitpunkt", zeitpunkt);
                if (await update.ExecuteNonQueryAsync() != 1)
                    throw new InvalidOperationException(
                        "Der Serviceauftrag konnte nicht auf die Folgelaufkarte umgestellt werden.");
            }

            // Runs inside the same transaction, so the event only persists together with the new
            // card.
            await AddLaufkartenZeitEreignisAsync(
                con, tx, ctx.firma_id, reparaturId,
                Enums.ReparaturZeitEreignisTyp.FolgelaufkarteErstellt,
                zeitpunkt, actor,
                $"Folgelaufkarte {neueLaufkartenNr} erstellt; deaktivierte Laufkarte {alteLaufkartenNr} bleibt archiviert.");

            string positionenJson;
            using (var positions = con.CreateCommand())
            {
                positions.Transaction = tx;
                // Copies the positions of the latest report as JSON for the new report. FOR JSON
                // PATH yields NULL when no rows match, so ISNULL turns that into '[]'.
                positions.CommandText = @"
SELECT ISNULL((SELECT firma_id, positions_nr, produkt_id, artikel_nr, benennung, menge, einheit,
       hauptlager, hauptlagerplatz, anlage, charge, tracking, urspruenglicher_artikel
FROM dbo.arbeitsbericht_positionen
WHERE firma_id = @firma_id AND arbeitsbericht_id = @arbeitsbericht_id
ORDER BY positions_nr
FOR JSON PATH), N'[]');";
                positions.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                // With no earlier report, -1 is passed as the report id.
                positions.Parameters.AddWithValue("@arbeitsbericht_id", letzterArbeitsberichtId ?? -1);
                positionenJson = Convert.ToString(await positions.ExecuteScalarAsync()) ?? "[]";
            }

            using (var foundation = con.CreateCommand())
            {
                foundation.Transaction = tx;
                foundation.CommandType = CommandType.StoredProcedure;
                // Creates or ensures the work report for the new card. It gets a fresh
                // 32-character hex token (Guid format "N"). If the procedure returns no row, the
                // method throws and nothing is committed.
                foundation.CommandText = "dbo.ArbeitsberichtEnsureForLaufkarte";
                foundation.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                foundation.Parameters.AddWithValue("@reparatur_id", reparaturId);
                foundation.Parameters.AddWithValue("@reparatur_laufkarte_id", neueLaufkarte.Id);
                foundation.Parameters.AddWithValue("@bericht_qr_token", Guid.NewGuid().ToString("N"));
                foundation.Parameters.AddWithValue("@positionen_json", positionenJson);
                await using var reader = await foundation.ExecuteReaderAsync();
                if (!await reader.ReadAsync())
                    throw new InvalidOperationException("Für die Folgelaufkarte konnte kein Arbeitsbericht angelegt werden.");
            }

            // The only commit; every earlier write becomes visible together at this point.
            tx.Commit();
            return neueLaufkarte;
        }

        /// <summary>
        /// Returns false for a non-positive id or when no row qualifies. Otherwise it deactivates
        /// the card, removes planned work-time entries and logs an event, all in one transaction.
        /// </summary>
        public async Task<bool> DeaktiviereLaufkarteAsync(int reparaturId, string? benutzerName = null)
        {
            if (reparaturId <= 0) return false;

            var ctx = GetCtx();
            var zeitpunkt = DateTime.Now;
            var actor = benutzerName?.Trim() ?? "";
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var tx = con.BeginTransaction();

            int repCount;
            using (var update = con.CreateCommand())
            {
                update.Transaction = tx;
                // Deactivation clears the workshop schedule and resets status Geplant to
                // Offen. Other statuses are left unchanged.
                update.CommandText = @"
UPDATE dbo.MV_Reparaturen
SET laufkarte_deaktiviert_am = @zeitpunkt,
    laufkarte_deaktiviert_von = @benutzer_name,
    geplant_datum = NULL,
    geplante_startzeit = NULL,
    geplante_dauer_minuten = NULL,
    termin_techniker_id = NULL,
    termin_techniker_name = '',
    status = CASE WHEN status = @status_geplant THEN @status_offen ELSE status END,
    geaendert_am = @zeitpunkt
WHERE id = @id
  AND firma_id = @firma_id
  AND laufkarte_deaktiviert_am IS NULL
  AND (laufkarte_erstellt_am IS NOT NULL OR begleitkarte_gedruckt_am IS NOT NULL);";
                update.Parameters.AddWithValue("@id", reparaturId);
                update.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                update.Parameters.AddWithValue("@benutzer_name", actor);
                update.Parameters.AddWithValue("@status_geplant", (int)Enums.ReparaturStatus.Geplant);
                update.Parameters.AddWithValue("@status_offen", (int)Enums.ReparaturStatus.Offen);
                update.Parameters.AddWithValue("@zeitpunkt", zeitpunkt);
                repCount = await update.ExecuteNonQueryAsync();
            }
            // No matching row means nothing changed; disposing the uncommitted transaction leaves
            // the database untouched.
            if (repCount == 0) return false;

            using (var cleanup = con.CreateCommand())
            {
                cleanup.Transaction = tx;
                // Removes the work-time rows whose activity is the fixed label "Einsatz geplant",
                // together with the cleared schedule above.
                cleanup.CommandText = @"
DELETE FROM dbo.MV_ReparaturArbeitszeiten
WHERE reparatur_id = @reparatur_id
  AND firma_id = @firma_id
  AND taetigkeit = @taetigkeit;";
                cleanup.Parameters.AddWithValue("@reparatur_id", reparaturId);
                cleanup.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                cleanup.Parameters.AddWithValue("@taetigkeit", "Einsatz geplant");
                await cleanup.ExecuteNonQueryAsync();
            }

            // The event note records that the schedule was removed and must be planned again.
            await AddLaufkartenZeitEreignisAsync(
                con, tx, ctx.firma_id, reparaturId,
                Enums.ReparaturZeitEreignisTyp.LaufkarteDeaktiviert,
                zeitpunkt, actor,
                "Werkstattplanung entfernt; erneute Einplanung erforderlich.");

            tx.Commit();
            return true;
        }

        /// <summary>
        /// Clears only the deactivation fields. The schedule, status and deleted work-time rows are
        /// not restored, as the event note states. Returns false when the id is not positive or the
        /// card is not deactivated.
        /// </summary>
        public async Task<bool> ReaktiviereLaufkarteAsync(int reparaturId, string? benutzerName = null)
        {
            if (reparaturId <= 0) return false;

            var ctx = GetCtx();
            var zeitpunkt = DateTime.Now;
            var actor = benutzerName?.Trim() ?? "";
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var tx = con.BeginTransaction();

            int repCount;
            using (var update = con.CreateCommand())
            {
                update.Transaction = tx;
                // A row matches if either the date or the user name of the deactivation is set, so
                // a half-set state is also cleared.
                update.CommandText = @"
UPDATE dbo.MV_Reparaturen
SET laufkarte_deaktiviert_am = NULL,
    laufkarte_deaktiviert_von = '',
    geaendert_am = @zeitpunkt
WHERE id = @id
  AND firma_id = @firma_id
  AND (laufkarte_deaktiviert_am IS NOT NULL OR laufkarte_deaktiviert_von <> '');";
                update.Parameters.AddWithValue("@id", reparaturId);
                update.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                update.Parameters.AddWithValue("@zeitpunkt", zeitpunkt);
                repCount = await update.ExecuteNonQueryAsync();
            }
            if (repCount == 0) return false;

            await AddLaufkartenZeitEreignisAsync(
                con, tx, ctx.firma_id, reparaturId,
                Enums.ReparaturZeitEreignisTyp.LaufkarteReaktiviert,
                zeitpunkt, actor, "Laufkarte reaktiviert; keine Werkstattplanung wiederhergestellt.");

            tx.Commit();
            return true;
        }

        /// <summary>
        /// Writes a time event on the caller's connection and transaction. SqlClient requires the
        /// command to be enlisted in the open transaction, and the event then commits or rolls back
        /// with the caller's work. erstellt_am is set to the event time.
        /// </summary>
        private static async Task AddLaufkartenZeitEreignisAsync(
            SqlConnection con,
            SqlTransaction tx,
            int firmaId,
            int reparaturId,
            Enums.ReparaturZeitEreignisTyp ereignis,
            DateTime zeitpunkt,
            string benutzerName,
            string notiz)
        {
            using var insert = con.CreateCommand();
            insert.Transaction = tx;
            insert.CommandText = @"
INSERT INTO dbo.MV_ReparaturZeitEreignisse
    (firma_id, reparatur_id, ereignis, zeitpunkt, mitarbeiter_name, notiz, erstellt_am)
VALUES
    (@firma_id, @reparatur_id, @ereignis, @zeitpunkt, @mitarbeiter_name, @notiz, @erstellt_am);";
            insert.Parameters.AddWithValue("@firma_id", firmaId);
            insert.Parameters.AddWithValue("@reparatur_id", reparaturId);
            insert.Parameters.AddWithValue("@ereignis", (int)ereignis);
            insert.Parameters.AddWithValue("@zeitpunkt", zeitpunkt);
            insert.Parameters.AddWithValue("@mitarbeiter_name", benutzerName);
            insert.Parameters.AddWithValue("@notiz", notiz);
            insert.Parameters.AddWithValue("@erstellt_am", zeitpunkt);
            await insert.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// A blank prefix becomes "REP"; otherwise it is trimmed and upper-cased before validation,
        /// e.g. " ab1 " becomes "AB1".
        /// </summary>
        private static string NormalisiereFolgelaufkartenPraefix(string? praefix)
        {
            var normalisiert = string.IsNullOrWhiteSpace(praefix)
                ? "REP"
                : praefix.Trim().ToUpperInvariant();

            if (!AgScanPayload.IstGueltigesPraefix(normalisiert))
                throw new ArgumentException(
                    "Das Laufkarten-Präfix muss aus 2–5 Buchstaben oder Ziffern bestehen.",
                    nameof(praefix));

            return normalisiert;
        }

        /// <summary>
        /// Null becomes an empty string, so callers can compare and split without null checks.
        /// </summary>
        private static string NormalisiereLaufkartenNr(string? laufkartenNr)
            => laufkartenNr?.Trim().ToUpperInvariant() ?? "";

        /// <summary>
        /// Picks the fallback creation date from the repair and hands parsing to the overload
        /// below.
        /// </summary>
        private static void BestimmeRegisterNummer(
            Reparatur reparatur,
            out int jahr,
            out int lfdNr)
        {
            var erstelltAm = reparatur.LaufkarteErstelltAm
                ?? reparatur.BegleitkarteGedrucktAm
                ?? reparatur.ErstelltAm;
            BestimmeRegisterNummer(reparatur.LaufkartenNr, erstelltAm, reparatur.Id, out jahr, out lfdNr);
        }

        /// <summary>
        /// Parses PREFIX-YEAR-NUMBER, e.g. "rep-2024-0012" gives 2024 and 12. If the part count is
        /// not three, the prefix is invalid or a number is not positive, it falls back to the year
        /// of erstelltAm and the negative repair id. For example, repair 57 gets -57, which the
        /// next-number query ignores.
        /// </summary>
        private static void BestimmeRegisterNummer(
            string? laufkartenNr,
            DateTime erstelltAm,
            int reparaturId,
            out int jahr,
            out int lfdNr)
        {
            var teile = NormalisiereLaufkartenNr(laufkartenNr).Split('-');
            if (teile.Length == 3
                && AgScanPayload.IstGueltigesPraefix(teile[0])
                && int.TryParse(teile[1], out jahr)
                && int.TryParse(teile[2], out lfdNr)
                && jahr > 0
                && lfdNr > 0)
                return;

            jahr = erstelltAm.Year;
            lfdNr = -reparaturId;
        }

        /// <summary>
        /// The stored print count wins if positive; otherwise a recorded print date counts as one
        /// print, and no date as zero.
        /// </summary>
        private static int BestimmeDruckAnzahl(Reparatur reparatur)
            => reparatur.LaufkarteDruckAnzahl > 0
                ? reparatur.LaufkarteDruckAnzahl
                : reparatur.BegleitkarteGedrucktAm.HasValue ? 1 : 0;

        /// <summary>
        /// Sequence is zero-padded to at least four digits: "REP", 2025, 7 gives "REP-2025-0007",
        /// while 12345 stays five digits.
        /// </summary>
        private static string BaueLaufkartenNr(string praefix, int jahr, int lfdNr)
            => $"{praefix}-{jahr}-{lfdNr:0000}";

        /// <summary>
        /// Company and user come from the context, overriding whatever the caller set. The insert
        /// SQL comes from the builder, and its scalar result is used as the new id, written back
        /// onto the same object.
        /// </summary>
        public async Task<Reparatur> AddReparaturAsync(Reparatur rep)
        {
            var ctx = GetCtx();
            rep.Firma_Id = ctx.firma_id;
            rep.User_Id = ctx.UserId;
            if (!string.IsNullOrWhiteSpace(rep.LaufkartenNr))
                rep.LaufkartenNr = NormalisiereLaufkartenNr(rep.LaufkartenNr);
            rep.ErstelltAm = DateTime.Now;
            rep.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<Reparatur>(con, "MV_Reparaturen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, rep, ctx);
            var newId = (await cmd.ExecuteScalarAsync())!;
            rep.Id = Convert.ToInt32(newId);
            return rep;
        }

        /// <summary>
        /// The update is keyed by id and firma_id, so a repair of another company matches no row.
        /// The affected row count is not checked, and the passed object is returned.
        /// </summary>
        public async Task<Reparatur> UpdateReparaturAsync(Reparatur rep)
        {
            var ctx = GetCtx();
            if (!string.IsNullOrWhiteSpace(rep.LaufkartenNr))
                rep.LaufkartenNr = NormalisiereLaufkartenNr(rep.LaufkartenNr);
            rep.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<Reparatur>(con, "MV_Reparaturen", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, rep, ctx, rep.Id);
            await cmd.ExecuteNonQueryAsync();
            return rep;
        }
        /// <summary>
        /// Setzt die Laufkartennummer einer Reparatur nur, wenn sie noch keine hat; true, wenn gesetzt.
        /// </summary>
        public async Task<bool> SetLaufkartenNummerWennLeerAsync(int reparaturId, string laufkartenNr)
        {
            if (reparaturId <= 0 || string.IsNullOrWhiteSpace(laufkartenNr))
                return false;
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // The empty-check in WHERE makes this a set-once operation: an existing number is
            // never overwritten, and a call after a successful one returns false.
            cmd.CommandText = @"
UPDATE dbo.MV_Reparaturen
SET laufkarten_nr = @laufkarten_nr
WHERE id = @id
  AND firma_id = @firma_id
  AND (laufkarten_nr IS NULL OR laufkarten_nr = N'');";
            cmd.Parameters.AddWithValue("@id", reparaturId);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@laufkarten_nr", NormalisiereLaufkartenNr(laufkartenNr));
            return await cmd.ExecuteNonQueryAsync() == 1;
        }
    }
}
