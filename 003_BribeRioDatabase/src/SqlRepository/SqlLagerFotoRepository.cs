/*
 * Stores and reads shelf photos per firm in SQL Server: a photo row, a file row holding image and
 * optional preview, and the markings that place storage locations on the image. Every query
 * filters by the firm id from the provider, and read methods turn SQL error 208 into an empty
 * list, null or false. A save runs in one ReadCommitted transaction: it validates input, snapshots
 * the ids of the new locations, takes a per-firm application lock, and answers a repeated
 * VorgangId from the stored row. It then checks the expected change counter, referenced locations
 * and duplicate names, writes photo, file, new locations with history, and markings, and commits
 * only on Gespeichert. On every other outcome it rolls back and, except for BereitsGespeichert,
 * resets the snapshotted ids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.Database.Regalfoto;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager.Regalfoto;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// SQL-Repository für Regal-Fotos. Lagerorte und Historie werden über den
    /// <see cref="SqlAutoCommandBuilder"/> angelegt, gelesen wird über
    /// <see cref="SqlModelMapper"/>.
    /// </summary>
    public sealed class SqlLagerFotoRepository : ILagerFotoRepository
    {
        #region Konstanten

        /// <summary>
        /// These table names are the only values concatenated into command text, each wrapped in
        /// brackets; every caller-supplied value goes in as a parameter.
        /// </summary>
        private const string TblFoto = "lager_fotos";
        private const string TblDatei = "lager_foto_dateien";
        private const string TblMarkierung = "lager_foto_markierungen";
        private const string TblOrt = "lagerorte";
        private const string TblHistorie = "lagerplatz_historie";

        /// <summary>SQL-Fehlernummer: Objekt (Tabelle/Spalte) existiert nicht.</summary>
        private const int FehlerObjektFehlt = 208;

        /// <summary>
        /// Höchstzahl der Parameter je Abfrageblock. Die Grenze von SQL Server
        /// (2100 Parameter je Befehl) wird damit weit eingehalten.
        /// </summary>
        private const int ParameterJeBlock = 500;

        #endregion

        #region Felder

        /// <summary>
        /// Each public method calls the factory once and disposes the connection through await
        /// using, so no connection outlives a call.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Read once at the start of every public method. The save path takes the firm id from the
        /// context built in GetCtx, so all its statements use the same value.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// Only consulted through GetCtx, so reads work without a logged-in user and saves do not.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;
        /// <summary>
        /// Used only by LegeLagerorteAnAsync, which asks it for fresh insert plans for locations
        /// and history inside each save transaction.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        #endregion

        #region Konstruktor

        /// <summary>
        /// Only stores the three delegates and calls none of them, so no database access or user
        /// lookup happens at construction; a null delegate throws ArgumentNullException.
        /// </summary>
        public SqlLagerFotoRepository(Func<SqlConnection> connectionFactory,
                                      Func<int> firmaIdProvider,
                                      Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider   = firmaIdProvider   ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider    = userIdProvider    ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        #endregion

        #region Hilfsmethoden

        /// <summary>Erfasst den aktuellen Context. Ohne Benutzer gibt es keinen Arbeitsgang.</summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            // The firm id is taken as the provider returns it and is not range-checked; only the
            // user is validated.
            int firmaId       = _firmaIdProvider();
            Guid? benutzerGuid = _userIdProvider();
            // A null or empty Guid throws before any connection is opened, because
            // SpeichereRegalfotoAsync calls this ahead of the database work.
            if (benutzerGuid == null || benutzerGuid.Value == Guid.Empty)
                throw new InvalidOperationException(
                    "Kein UserId im Local-Context gesetzt. Nach Login muss Db.CurrentBenutzerFirma/User gesetzt werden.");
            // The context carries firma_id and UserId, which the save path writes into photo,
            // location and history rows.
            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, benutzerGuid.Value);
        }

        /// <summary>
        /// Prüft, ob die SQL-Exception bedeutet, dass die Regalfoto-Migration noch
        /// nicht eingespielt worden ist. Unterschieden wird allein über die
        /// Fehlernummer, nie über den Wortlaut der Meldung.
        /// Lesend wird dann <c>null</c>/leer geliefert, nie eine Ausnahme.
        /// </summary>
        private static bool IstObjektFehlt(SqlException ex) => ex.Number == FehlerObjektFehlt;

        #endregion

        #region Lesen

        /// <summary>
        /// Filters by firm in SQL and orders by id, then hands the list to SortiereFotos, whose
        /// order is what the caller receives.
        /// </summary>
        public async Task<List<LagerFoto>> GetLagerFotosAsync()
        {
            int firmaId = _firmaIdProvider();
            try
            {
                // If the photo table is missing, the 208 error lands in the catch below and an
                // empty list is returned instead of an exception.
                await using var con = _connectionFactory();
                await con.OpenAsync();

                // Sortierung immer nach Id. Ohne ORDER BY gäbe SQL Server die
                // Zeilen in jeder Abfrage in einer anderen Reihenfolge zurück.
                await using var cmd = con.CreateCommand();
                cmd.CommandText = "SELECT * FROM dbo.[" + TblFoto + "] WHERE firma_id = @firma_id ORDER BY id;";
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                // LiesAlleAsync maps every row through SqlModelMapper before the sort.
                return RegalfotoAuftragsRegeln.SortiereFotos(await LiesAlleAsync<LagerFoto>(cmd));
            }
            catch (SqlException ex) when (IstObjektFehlt(ex))
            {
                // Other SQL errors are not caught and reach the caller.
                return new List<LagerFoto>();
            }
        }

        /// <summary>
        /// Ids of zero or below return null without opening a connection.
        /// </summary>
        public async Task<LagerFoto?> GetLagerFotoAsync(int fotoId)
        {
            if (fotoId <= 0) return null;
            int firmaId = _firmaIdProvider();
            try
            {
                await using var con = _connectionFactory();
                await con.OpenAsync();
                // No transaction and sperren false, so this is a plain read without lock hints; a
                // missing photo or one belonging to another firm yields null.
                return await LiesFotoAsync(con, null, firmaId, fotoId, false);
            }
            catch (SqlException ex) when (IstObjektFehlt(ex))
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the raw bytes of one photo, or null for an invalid id, a missing file row, a
        /// NULL column or a missing table.
        /// </summary>
        public async Task<byte[]?> GetLagerFotoBildAsync(int fotoId, bool nurVorschau)
        {
            if (fotoId <= 0) return null;
            int firmaId = _firmaIdProvider();
            try
            {
                await using var con = _connectionFactory();
                await con.OpenAsync();

                // Ohne gespeicherte Vorschau wird das Bild selbst geliefert. Die
                // Datei wird zusätzlich über die Firma gefiltert.
                await using var cmd = con.CreateCommand();
                cmd.CommandText =
                    "SELECT CASE WHEN @nur_vorschau = 1 THEN COALESCE(vorschau, bild) ELSE bild END\r\n" +
                    "FROM dbo.[" + TblDatei + "]\r\n" +
                    "WHERE lager_foto_id = @id AND firma_id = @firma_id;";
                // The bool is sent as a bit, so true selects COALESCE(vorschau, bild) and false
                // selects bild.
                cmd.Parameters.AddWithValue("@nur_vorschau", nurVorschau);
                cmd.Parameters.AddWithValue("@id",           fotoId);
                cmd.Parameters.AddWithValue("@firma_id",     firmaId);
                // ExecuteScalar returns null when no row matches and DBNull for a NULL column; the
                // as-cast turns both into null.
                return await cmd.ExecuteScalarAsync() as byte[];
            }
            catch (SqlException ex) when (IstObjektFehlt(ex))
            {
                return null;
            }
        }

        /// <summary>
        /// Markings of one photo. An invalid id yields an empty list without a query, and id breaks
        /// ties between equal sortierung values.
        /// </summary>
        public async Task<List<LagerFotoMarkierung>> GetLagerFotoMarkierungenAsync(int fotoId)
        {
            if (fotoId <= 0) return new List<LagerFotoMarkierung>();
            int firmaId = _firmaIdProvider();
            try
            {
                await using var con = _connectionFactory();
                await con.OpenAsync();
                await using var cmd = con.CreateCommand();
                cmd.CommandText =
                    "SELECT *\r\n" +
                    "FROM dbo.[" + TblMarkierung + "]\r\n" +
                    "WHERE firma_id = @firma_id AND lager_foto_id = @id\r\n" +
                    "ORDER BY sortierung, id;";
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                cmd.Parameters.AddWithValue("@id",       fotoId);
                // Each row is mapped to a LagerFotoMarkierung by LiesAlleAsync.
                return await LiesAlleAsync<LagerFotoMarkierung>(cmd);
            }
            catch (SqlException ex) when (IstObjektFehlt(ex))
            {
                return new List<LagerFotoMarkierung>();
            }
        }

        /// <summary>
        /// Returns markings on every photo of the firm that point at one location, grouped by photo
        /// through the leading lager_foto_id in ORDER BY.
        /// </summary>
        public async Task<List<LagerFotoMarkierung>> GetLagerFotoMarkierungenFuerLagerortAsync(int lagerortId)
        {
            if (lagerortId <= 0) return new List<LagerFotoMarkierung>();
            int firmaId = _firmaIdProvider();
            try
            {
                await using var con = _connectionFactory();
                await con.OpenAsync();
                await using var cmd = con.CreateCommand();
                cmd.CommandText =
                    "SELECT *\r\n" +
                    "FROM dbo.[" + TblMarkierung + "]\r\n" +
                    "WHERE firma_id = @firma_id AND lagerort_id = @lagerort_id\r\n" +
                    "ORDER BY lager_foto_id, sortierung, id;";
                cmd.Parameters.AddWithValue("@firma_id",    firmaId);
                cmd.Parameters.AddWithValue("@lagerort_id", lagerortId);
                return await LiesAlleAsync<LagerFotoMarkierung>(cmd);
            }
            catch (SqlException ex) when (IstObjektFehlt(ex))
            {
                return new List<LagerFotoMarkierung>();
            }
        }

        /// <summary>
        /// Deletes a photo only if its change counter still equals the caller's value. It does not
        /// take the per-firm lock used by saves.
        /// </summary>
        public async Task<bool> LoescheLagerFotoAsync(int fotoId, int erwarteterAenderungsstand)
        {
            if (fotoId <= 0) return false;
            int firmaId = _firmaIdProvider();
            try
            {
                await using var con = _connectionFactory();
                await con.OpenAsync();
                await using var cmd = con.CreateCommand();
                // Der Stand im WHERE haelt Pruefung und Loeschen zusammen.
                cmd.CommandText =
                    "DELETE FROM dbo.[" + TblFoto + "]\r\n" +
                    "WHERE id = @id AND firma_id = @firma_id AND aenderungsstand = @stand;";
                cmd.Parameters.AddWithValue("@id",        fotoId);
                cmd.Parameters.AddWithValue("@firma_id",  firmaId);
                cmd.Parameters.AddWithValue("@stand",     erwarteterAenderungsstand);
                int zeilen = await cmd.ExecuteNonQueryAsync();
                // False covers a stale counter, a photo that is missing or belongs to another
                // firm, and, through the catch, a missing table. Example: the caller expects 3,
                // the row holds 4, no row is deleted and false is returned.
                return zeilen == 1;
            }
            catch (SqlException ex) when (IstObjektFehlt(ex))
            {
                return false;
            }
        }

        #endregion

        #region Speichern

        /// <summary>
        /// Order matters: null throws, invalid input returns Ungueltig without touching the
        /// database, and a missing user throws from GetCtx. Only then do completion, snapshot and
        /// the transaction follow.
        /// </summary>
        public async Task<RegalfotoSpeicherErgebnis> SpeichereRegalfotoAsync(RegalfotoSpeicherauftrag auftrag)
        {
            if (auftrag == null) throw new ArgumentNullException(nameof(auftrag));

            // PruefeEingabe returns a reason text or null; a reason ends the call before any id is
            // snapshotted or changed.
            string? grund = RegalfotoAuftragsRegeln.PruefeEingabe(auftrag);
            if (grund != null) return Ungueltig(grund);

            SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
            // Runs before the snapshot below, so the ids restored later are the ones present after
            // this step.
            RegalfotoAuftragsRegeln.ErgaenzeNeueLagerorte(auftrag);

            // Die Ids vor dem Schreiben merken, damit sie nach einem Rollback an
            // den Objekten zurückgesetzt werden können.
            List<(RegalfotoNeuerLagerort Neu, int OrtId, int HistorieId, int? HistorieOrtId)> vorher =
                auftrag.NeueLagerorte.Select(n => (n, n.Ort.Id, n.Historie.Id, n.Historie.LagerortId)).ToList();

            // The outer try also covers opening the connection and starting the transaction, so a
            // failure there restores the snapshotted ids too.
            try
            {
                await using var con = _connectionFactory();
                await con.OpenAsync();
                // Foto, Lagerortanlage und Historie werden als eine Einheit geschrieben.
                await using var tx = (SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.ReadCommitted);

                // Set only by SpeichereInTransaktionAsync; that method reports conflicts and
                // duplicates as a status, not as an exception.
                RegalfotoSpeicherErgebnis ergebnis;
                try
                {
                    // An exception here rolls back and is rethrown. The outer handlers then
                    // restore ids and, for error 208 raised inside, return Ungueltig("Migration
                    // fehlt").
                    ergebnis = await SpeichereInTransaktionAsync(con, tx, ctx, auftrag);
                }
                catch
                {
                    // RollbackStillAsync swallows rollback failures, so the original exception is
                    // the one rethrown.
                    await RollbackStillAsync(tx);
                    throw;
                }

                // Only Gespeichert commits. BereitsGespeichert, Konflikt, Ungueltig and Dublette
                // roll back, which also releases the per-firm application lock owned by the
                // transaction.
                if (ergebnis.Status == RegalfotoSpeicherStatus.Gespeichert)
                    await tx.CommitAsync();
                else
                    await RollbackStillAsync(tx);

                // Ein Rollback hebt die innerhalb der Transaktion neu vergebenen
                // Ids an den Objekten nicht auf.
                if (ergebnis.Status is not (RegalfotoSpeicherStatus.Gespeichert or RegalfotoSpeicherStatus.BereitsGespeichert))
                    StelleIdsWiederHer(vorher);

                // For BereitsGespeichert the ids are kept, because BereitsGespeichertAsync set
                // them to the rows found in the database. For the other non-saved statuses they
                // are back at their snapshot values.
                return ergebnis;
            }
            catch (SqlException ex) when (IstObjektFehlt(ex))
            {
                // Die Tabellen entstehen per Skript; bis dorthin ist Regalfoto
                // schlicht noch nicht eingerichtet.
                StelleIdsWiederHer(vorher);
                // The result is Ungueltig with this reason; the transaction is gone with the
                // disposed connection.
                return Ungueltig("Migration fehlt");
            }
            catch
            {
                // Every other exception leaves the request objects as they were before the call
                // and propagates unchanged.
                StelleIdsWiederHer(vorher);
                throw;
            }
        }

        /// <summary>
        /// Der eigentliche Speichervorgang auf einer offenen Verbindung. Er
        /// meldet Konflikte und Duplikate, ohne die Transaktion zu beenden;
        /// Commit und Rollback entscheidet der Aufrufer.
        /// </summary>
        private async Task<RegalfotoSpeicherErgebnis> SpeichereInTransaktionAsync(SqlConnection con,
                                                                                  SqlTransaction tx,
                                                                                  SqlAutoCommandBuilder.SqlRepoContext ctx,
                                                                                  RegalfotoSpeicherauftrag auftrag)
        {
            // The same firm id goes into the lock name, every WHERE clause and, through
            // FotoParameter, the photo row.
            int firmaId = ctx.firma_id;
            // The lock is taken before any read, so the VorgangId check, the counter check and the
            // duplicate check all see the committed rows of any save that held the lock before. A
            // timeout surfaces as TimeoutException.
            await SperreFirmaAsync(con, tx, firmaId);

            // ---------- Wiederholter Versand desselben Vorgangs -------------
            // Ist eine erste Antwort verloren gegangen, liefert der erneute
            // Versand denselben Ausgang, ohne dass der Aenderungsstand oder eine
            // Datei veraendert wuerden.
            LagerFoto? vorgang = await LiesFotoNachVorgangAsync(con, tx, firmaId, auftrag.VorgangId);
            // A match on the operation id returns BereitsGespeichert regardless of the FotoId or
            // expected counter in this request, and nothing is written.
            if (vorgang != null)
                return await BereitsGespeichertAsync(con, tx, firmaId, vorgang, auftrag);

            // ---------- Foto und sein Stand ---------------------------------
            LagerFoto? alt = null;
            // A null FotoId means a new photo; alt stays null and the insert branch runs further
            // down.
            if (auftrag.FotoId != null)
            {
                int fotoId = auftrag.FotoId.Value;
                // sperren: true takes UPDLOCK and ROWLOCK, so the row cannot be changed by another
                // transaction until this one ends.
                alt = await LiesFotoAsync(con, tx, firmaId, fotoId, sperren: true);
                // Stimmt der Stand nicht, wird nicht geschrieben, sondern der
                // aktuelle Stand zurueckgegeben. Der Konflikt kommt vor allen
                // anderen Prüfungen.
                if (alt == null || alt.Aenderungsstand != auftrag.ErwarteterAenderungsstand)
                    return Konflikt(fotoId, alt);
            }

            // ---------- Referenzierte Lagerorte muessen unter der Firma liegen
            // Eine Markierung dürfte sonst auf Lagerorte einer fremden Firma zeigen.
            List<int> referenziert = RegalfotoAuftragsRegeln.ReferenzierteLagerorte(auftrag);
            // With no referenced ids the query is skipped and an empty set is used.
            HashSet<int> vorhanden = referenziert.Count == 0
                ? new HashSet<int>()
                : await VorhandeneLagerorteAsync(con, tx, firmaId, referenziert);
            // Every referenced id must be found under this firm. Example: referenced [5, 9] and
            // found {5} gives Ungueltig("Lagerort unbekannt"), and nothing has been written at
            // that point.
            if (referenziert.Any(id => !vorhanden.Contains(id)))
                return Ungueltig("Lagerort unbekannt");

            // Schon hier, noch vor dem Schreiben: eine Dublette darf weder
            // einen neuen Aenderungsstand noch eine neue Version erzeugen.
            // Geprueft wird nur dort, wo etwas angelegt wuerde.
            if (auftrag.NeueLagerorte.Count > 0)
            {
                // Nachgeladen wird nur der Ausschnitt der Eltern, den die
                // neuen Lagerorte wirklich belegen.
                List<int> eltern = auftrag.NeueLagerorte
                                          .Select(n => RegalfotoAuftragsRegeln.ElternSchluessel(n.Ort.ParentLagerortId))
                                          .Distinct()
                                          .ToList();
                // OrteUnterElternAsync reads under UPDLOCK and HOLDLOCK, so the checked name range
                // stays locked until the transaction ends.
                List<(string? Name, int? ParentId)> vorhandene = await OrteUnterElternAsync(con, tx, firmaId, eltern);
                // Dubletten compares the new locations against the existing names and parents; any
                // hit yields a Dublette result listing the names, and nothing has been written
                // yet.
                List<string> dubletten = RegalfotoAuftragsRegeln.Dubletten(auftrag.NeueLagerorte, vorhandene);
                if (dubletten.Count > 0)
                    return new RegalfotoSpeicherErgebnis
                    {
                        Status          = RegalfotoSpeicherStatus.Dublette,
                        DublettenNamen  = dubletten
                    };
            }

            // One UTC timestamp per save, used for the photo row and as the history default in
            // LegeLagerorteAnAsync.
            DateTime jetzt = DateTime.UtcNow;
            int fotoIdNeu;
            int bildversion;
            int stand;

            // alt is null only when no FotoId was given, because a missing photo already returned
            // Konflikt above.
            if (alt == null)
            {
                // Neuanlage.
                bildversion = 1;
                // These values match the literal 1s that FuegeFotoEinAsync writes for bildversion
                // and aenderungsstand.
                stand       = 1;
                fotoIdNeu   = await FuegeFotoEinAsync(con, tx, ctx, auftrag, jetzt);
                // neu: true goes straight to INSERT, since a freshly created photo has no file row
                // to update.
                await SchreibeDateiAsync(con, tx, firmaId, fotoIdNeu, auftrag.Bild!, auftrag.Vorschau, neu: true);
            }
            else
            {
                // The image version rises only with a new image, while the change counter rises on
                // every change. Example: alt has version 2 and counter 7; without an image the
                // result is 2 and 8, with an image it is 3 and 8.
                bildversion = alt.Bildversion + (auftrag.Bild != null ? 1 : 0);
                stand       = alt.Aenderungsstand + 1;
                // An existing photo keeps its id, so markings and the file row stay attached to
                // the same key.
                fotoIdNeu   = alt.Id;

                // Der Stand im WHERE ist die eigentliche Konkurrenzsicherung:
                // stimmt er zwischen Lesen und Schreiben nicht mehr, meldet
                // das UPDATE null Zeilen und es gilt als Konflikt.
                if (!await AendereFotoAsync(con, tx, ctx, auftrag, alt, bildversion, stand, jetzt))
                    return Konflikt(alt.Id, alt);

                // Without a new image the file row is left untouched, and the markings are stored
                // with the unchanged image version.
                if (auftrag.Bild != null)
                    await SchreibeDateiAsync(con, tx, firmaId, fotoIdNeu, auftrag.Bild, auftrag.Vorschau, neu: false);
            }

            // ---------- Neue Lagerorte anlegen ------------------------------
            List<LagerOrt> angelegt = await LegeLagerorteAnAsync(con, tx, ctx, auftrag, jetzt);

            // ---------- Markierungen ersetzen -------------------------------
            await ErsetzeMarkierungenAsync(con, tx, firmaId, fotoIdNeu, bildversion, auftrag);

            // Reached only when every write succeeded. Locations are created before the markings
            // because ErsetzeMarkierungenAsync resolves new-location keys through the Ort.Id
            // values that LegeLagerorteAnAsync assigned.
            return new RegalfotoSpeicherErgebnis
            {
                Status            = RegalfotoSpeicherStatus.Gespeichert,
                FotoId            = fotoIdNeu,
                Aenderungsstand   = stand,
                Bildversion       = bildversion,
                AngelegteLagerorte = angelegt
            };
        }

        #endregion

        #region Transaktionshilfen, Lesen

        /// <summary>
        /// An die Transaktion gebundene SQL-Server-Sperre je Firma. Parallele
        /// Speichervorgänge warten damit, bis dieser abgeschlossen hat, und sehen
        /// danach dessen Zeilen. Commit oder Rollback geben die Sperre frei.
        /// </summary>
        private static async Task SperreFirmaAsync(SqlConnection con, SqlTransaction tx, int firmaId)
        {
            // The lock belongs to the transaction, so the command must be enlisted in tx; the same
            // lock name is used by every save for that firm.
            await using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                "DECLARE @r INT;\r\n" +
                "EXEC @r = sp_getapplock @Resource = @resource, @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 15000;\r\n" +
                "SELECT @r;";
            // The firm id is part of the lock name, so different firms do not wait for each other.
            cmd.Parameters.AddWithValue("@resource", "briberio.regalfoto." + firmaId);
            // sp_getapplock returns zero or a positive value when the lock is granted and a
            // negative value when it is not, for example after the 15000 ms wait ends.
            int ergebnis = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            if (ergebnis < 0)
                throw new TimeoutException($"Regalfoto: Sperre der Firma nicht erhalten (sp_getapplock = {ergebnis}).");
        }

        /// <summary>Das Foto zum Vorgang des Benutzers; <c>null</c>, wenn der Versuch neu ist.</summary>
        private async Task<LagerFoto?> LiesFotoNachVorgangAsync(SqlConnection con, SqlTransaction tx,
                                                                int firmaId, Guid vorgang)
        {
            // Der Anlagevorgang genügt nach einer Änderung nicht: zur zweiten
            // Antwort gehört der letzte Vorgang, nicht die Anlage.
            await using var cmd = con.CreateCommand();
            // Runs inside the transaction and after the lock, so a save committed just before by
            // another session is visible.
            cmd.Transaction = tx;
            cmd.CommandText =
                "SELECT TOP 1 *\r\n" +
                "FROM dbo.[" + TblFoto + "]\r\n" +
                "WHERE firma_id = @firma_id AND (anlage_vorgang = @vorgang OR letzter_vorgang = @vorgang)\r\n" +
                "ORDER BY id;";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@vorgang",  vorgang);
            // TOP 1 ORDER BY id selects the lowest id if several rows match; no match yields null,
            // which means the attempt is new.
            return (await LiesAlleAsync<LagerFoto>(cmd)).FirstOrDefault();
        }

        /// <summary>Das Foto; mit <paramref name="sperren"/> hält UPDLOCK/ROWLOCK die Zeile die Transaktion hindurch.</summary>
        private static async Task<LagerFoto?> LiesFotoAsync(SqlConnection con, SqlTransaction? tx,
                                                            int firmaId, int fotoId, bool sperren)
        {
            // Also used without a transaction by GetLagerFotoAsync, which is why tx is nullable
            // here.
            await using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            // The hint is only added for the save path; plain reads leave the row unlocked.
            string sperrHinweis = sperren ? " WITH (UPDLOCK, ROWLOCK)" : "";
            cmd.CommandText =
                "SELECT *\r\n" +
                "FROM dbo.[" + TblFoto + "]" + sperrHinweis + "\r\n" +
                "WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id",       fotoId);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            // Yields null when no row has this id within the firm.
            return (await LiesAlleAsync<LagerFoto>(cmd)).FirstOrDefault();
        }

        /// <summary>
        /// Antwort für einen bereits gespeicherten Vorgang, soweit sie sich aus
        /// der Datenbank und der Eingabe zurückgewinnen lässt. Die damals
        /// angelegten Lagerorte werden wiedergefunden.
        /// </summary>
        private async Task<RegalfotoSpeicherErgebnis> BereitsGespeichertAsync(SqlConnection con, SqlTransaction tx,
                                                                              int firmaId, LagerFoto foto,
                                                                              RegalfotoSpeicherauftrag auftrag)
        {
            // Walks the request's new locations and looks each one up in the database, since the
            // original answer with their ids was not received.
            var angelegt = new List<LagerOrt>();
            foreach (RegalfotoNeuerLagerort neu in auftrag.NeueLagerorte)
            {
                LagerOrt? bestehend = await SucheAngelegtenOrtAsync(con, tx, firmaId, neu.Ort);
                // Locations that cannot be found are skipped, so AngelegteLagerorte can be shorter
                // than NeueLagerorte.
                if (bestehend == null) continue;
                // These ids are written onto the request objects and stay there, because the outer
                // method does not restore ids for BereitsGespeichert; the history id is not set
                // here.
                neu.Ort.Id            = bestehend.Id;
                neu.Ort.FirmaId       = firmaId;
                neu.Historie.LagerortId = bestehend.Id;
                angelegt.Add(neu.Ort);
            }

            // Counter and image version come from the stored row, not from the request.
            return new RegalfotoSpeicherErgebnis
            {
                Status            = RegalfotoSpeicherStatus.BereitsGespeichert,
                FotoId            = foto.Id,
                Aenderungsstand   = foto.Aenderungsstand,
                Bildversion       = foto.Bildversion,
                AngelegteLagerorte = angelegt
            };
        }

        /// <summary>Sucht einen bereits angelegten Lagerort, zuerst über die technische Id, sonst über Elter und Namen.</summary>
        private async Task<LagerOrt?> SucheAngelegtenOrtAsync(SqlConnection con, SqlTransaction tx,
                                                              int firmaId, LagerOrt gesucht)
        {
            // A technical id is tried first; with none, or with no match, the lookup falls back to
            // parent and name.
            if (!string.IsNullOrWhiteSpace(gesucht.TechnischeId))
            {
                await using var idCmd = con.CreateCommand();
                idCmd.Transaction = tx;
                idCmd.CommandText =
                    "SELECT TOP 1 *\r\n" +
                    "FROM dbo.[" + TblOrt + "]\r\n" +
                    "WHERE firma_id = @firma_id AND technische_id = @technische_id\r\n" +
                    "ORDER BY id;";
                idCmd.Parameters.AddWithValue("@firma_id",         firmaId);
                idCmd.Parameters.AddWithValue("@technische_id", gesucht.TechnischeId);
                LagerOrt? vorhanden = (await LiesAlleAsync<LagerOrt>(idCmd)).FirstOrDefault();
                // The lowest id wins if several rows share the technical id, because of ORDER BY
                // id.
                if (vorhanden != null) return vorhanden;
            }

            // The parent key is compared against ISNULL(parent_lagerort_id, 0), so rows without a
            // parent match key 0.
            int eltern = RegalfotoAuftragsRegeln.ElternSchluessel(gesucht.ParentLagerortId);
            string name = RegalfotoAuftragsRegeln.NormalisierterName(gesucht.Name);
            await using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                "SELECT *\r\n" +
                "FROM dbo.[" + TblOrt + "]\r\n" +
                "WHERE firma_id = @firma_id AND ISNULL(parent_lagerort_id, 0) = @eltern\r\n" +
                "ORDER BY id;";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@eltern",   eltern);
            // All children of that parent are loaded, and the name match happens in C# on
            // normalized names ignoring case; the first match in id order is returned, otherwise
            // null.
            return (await LiesAlleAsync<LagerOrt>(cmd))
                .FirstOrDefault(o => string.Equals(RegalfotoAuftragsRegeln.NormalisierterName(o.Name), name,
                                                   StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Welche der genannten Lagerort-Ids unter der Firma vorhanden sind.</summary>
        private static async Task<HashSet<int>> VorhandeneLagerorteAsync(SqlConnection con, SqlTransaction tx,
                                                                          int firmaId, IReadOnlyList<int> ids)
        {
            // Queries in blocks of ParameterJeBlock ids. Example: 1200 ids give three commands
            // covering 0 to 499, 500 to 999 and 1000 to 1199.
            var gefunden = new HashSet<int>();
            for (int start = 0; start < ids.Count; start += ParameterJeBlock)
            {
                List<int> block = ids.Skip(start).Take(ParameterJeBlock).ToList();
                await using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                var platzhalter = new List<string>();
                for (int i = 0; i < block.Count; i++)
                {
                    // Placeholder names restart at @p0 in every block, because each block uses its
                    // own command.
                    platzhalter.Add("@p" + i);
                    cmd.Parameters.AddWithValue("@p" + i, block[i]);
                }
                // One extra parameter per command, so a block of 500 ids sends 501 parameters.
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                cmd.CommandText =
                    "SELECT id\r\n" +
                    "FROM dbo.[" + TblOrt + "] WITH (REPEATABLEREAD)\r\n" +
                    "WHERE firma_id = @firma_id AND id IN (" + string.Join(", ", platzhalter) + ");";
                await using SqlDataReader r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    gefunden.Add(Convert.ToInt32(r.GetValue(0)));
            }
            return gefunden;
        }

        /// <summary>Name und Elter je Lagerort unter den genannten Elternknoten.</summary>
        private static async Task<List<(string? Name, int? ParentId)>> OrteUnterElternAsync(SqlConnection con, SqlTransaction tx,
                                                                                              int firmaId, IReadOnlyList<int> eltern)
        {
            // Blocks work as in VorhandeneLagerorteAsync; each key is matched against
            // ISNULL(parent_lagerort_id, 0).
            var liste = new List<(string?, int?)>();
            for (int start = 0; start < eltern.Count; start += ParameterJeBlock)
            {
                List<int> block = eltern.Skip(start).Take(ParameterJeBlock).ToList();
                await using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                var platzhalter = new List<string>();
                for (int i = 0; i < block.Count; i++)
                {
                    platzhalter.Add("@e" + i);
                    cmd.Parameters.AddWithValue("@e" + i, block[i]);
                }
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                cmd.CommandText =
                    "SELECT name, parent_lagerort_id\r\n" +
                    "FROM dbo.[" + TblOrt + "] WITH (UPDLOCK, HOLDLOCK)\r\n" +
                    "WHERE firma_id = @firma_id AND ISNULL(parent_lagerort_id, 0) IN (" + string.Join(", ", platzhalter) + ");";
                await using SqlDataReader r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    // NULL names and parents are kept as null in the result instead of being
                    // skipped.
                    string? name = r.IsDBNull(0) ? null : Convert.ToString(r.GetValue(0));
                    int? parent  = r.IsDBNull(1) ? (int?)null : Convert.ToInt32(r.GetValue(1));
                    liste.Add((name, parent));
                }
            }
            return liste;
        }

        /// <summary>
        /// Fuegt die Foto-Zeile ein und gibt den von SQL Server vergebenen
        /// Schlüssel zurück. Ohne diesen Schlüssel gäbe es keine Datei und keine
        /// Markierung, die auf das Foto verweisen könnten.
        /// </summary>
        private static async Task<int> FuegeFotoEinAsync(SqlConnection con, SqlTransaction tx,
                                                         SqlAutoCommandBuilder.SqlRepoContext ctx,
                                                         RegalfotoSpeicherauftrag auftrag, DateTime jetzt)
        {
            // The INSERT and the SELECT run in one batch, so SCOPE_IDENTITY returns the id created
            // by this insert.
            await using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            // anlage_vorgang and letzter_vorgang both receive the operation id, which lets a
            // repeated send find this row through LiesFotoNachVorgangAsync.
            cmd.CommandText =
                "INSERT INTO dbo.[" + TblFoto + "]\r\n" +
                "    (firma_id, lager_id, gebaeude, regal, titel, beschreibung, bild_breite, bild_hoehe, bildversion,\r\n" +
                "     inhalt_sha256, groesse_bytes, aenderungsstand, anlage_vorgang, letzter_vorgang, erstellt_am, erstellt_von)\r\n" +
                "VALUES\r\n" +
                "    (@firma_id, @lager_id, @gebaeude, @regal, @titel, @beschreibung, @bild_breite, @bild_hoehe, 1,\r\n" +
                "     @inhalt_sha256, @groesse_bytes, 1, @vorgang, @vorgang, @jetzt, @benutzer);\r\n" +
                "SELECT CAST(SCOPE_IDENTITY() AS INT);";
            FotoParameter(cmd, ctx, auftrag, jetzt);
            cmd.Parameters.Add("@bild_breite", SqlDbType.Int).Value    = auftrag.BildBreite;
            cmd.Parameters.Add("@bild_hoehe", SqlDbType.Int).Value     = auftrag.BildHoehe;
            // The hex hash of the image is stored in a 64-character column, matching the 32-byte
            // SHA-256 digest written as hex.
            cmd.Parameters.Add("@inhalt_sha256", SqlDbType.NVarChar, 64).Value = RegalfotoAuftragsRegeln.Sha256Hex(auftrag.Bild!);
            // The size is the image length in bytes; the preview is not counted.
            cmd.Parameters.Add("@groesse_bytes", SqlDbType.Int).Value  = auftrag.Bild!.Length;

            return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        /// <summary>
        /// Ändert das Foto nur, wenn der Aenderungsstand im WHERE noch passt.
        /// Meldet false, wenn dabei keine Zeile geändert wurde.
        /// </summary>
        private static async Task<bool> AendereFotoAsync(SqlConnection con, SqlTransaction tx,
                                                         SqlAutoCommandBuilder.SqlRepoContext ctx,
                                                         RegalfotoSpeicherauftrag auftrag, LagerFoto alt,
                                                         int bildversion, int stand, DateTime jetzt)
        {
            // Only letzter_vorgang is updated; anlage_vorgang keeps the operation id of the
            // creation.
            await using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                "UPDATE dbo.[" + TblFoto + "]\r\n" +
                "SET lager_id = @lager_id,\r\n" +
                "    gebaeude = @gebaeude,\r\n" +
                "    regal = @regal,\r\n" +
                "    titel = @titel,\r\n" +
                "    beschreibung = @beschreibung,\r\n" +
                "    bild_breite = @bild_breite,\r\n" +
                "    bild_hoehe = @bild_hoehe,\r\n" +
                "    bildversion = @bildversion,\r\n" +
                "    inhalt_sha256 = @inhalt_sha256,\r\n" +
                "    groesse_bytes = @groesse_bytes,\r\n" +
                "    aenderungsstand = @stand,\r\n" +
                "    letzter_vorgang = @vorgang,\r\n" +
                "    geaendert_am = @jetzt,\r\n" +
                "    geaendert_von = @benutzer\r\n" +
                "WHERE id = @id AND firma_id = @firma_id AND aenderungsstand = @erwartet;";
            // The shared parameters include @vorgang and @benutzer, which fill letzter_vorgang and
            // geaendert_von here.
            FotoParameter(cmd, ctx, auftrag, jetzt);
            bool neuesBild = auftrag.Bild != null;
            // Ohne neues Bild bleiben die Bilddaten des alten Stands erhalten.
            cmd.Parameters.Add("@bild_breite", SqlDbType.Int).Value = neuesBild ? auftrag.BildBreite : alt.BildBreite;
            // Width, height, hash and size are taken together from either the new image or the old
            // row, so they always describe the same image.
            cmd.Parameters.Add("@bild_hoehe", SqlDbType.Int).Value  = neuesBild ? auftrag.BildHoehe : alt.BildHoehe;
            cmd.Parameters.Add("@bildversion", SqlDbType.Int).Value = bildversion;
            cmd.Parameters.Add("@inhalt_sha256", SqlDbType.NVarChar, 64).Value =
                neuesBild ? RegalfotoAuftragsRegeln.Sha256Hex(auftrag.Bild!) : (alt.InhaltSha256 ?? string.Empty);
            cmd.Parameters.Add("@groesse_bytes", SqlDbType.Int).Value = neuesBild ? auftrag.Bild!.Length : alt.GroesseBytes;
            cmd.Parameters.Add("@stand", SqlDbType.Int).Value       = stand;
            cmd.Parameters.Add("@id", SqlDbType.Int).Value          = alt.Id;
            // The expected counter comes from the request; SpeichereInTransaktionAsync already
            // compared it with alt, so this WHERE repeats that check at write time.
            cmd.Parameters.Add("@erwartet", SqlDbType.Int).Value    = auftrag.ErwarteterAenderungsstand;

            int zeilen = await cmd.ExecuteNonQueryAsync();
            // Exactly one changed row counts as success; zero rows makes the caller report
            // Konflikt.
            return zeilen == 1;
        }

        /// <summary>Die Parameter, die Anlage und Änderung des Fotos gemeinsam nutzen.</summary>
        private static void FotoParameter(SqlCommand cmd, SqlAutoCommandBuilder.SqlRepoContext ctx,
                                          RegalfotoSpeicherauftrag auftrag, DateTime jetzt)
        {
            // The firm comes from the context, not from the provider.
            cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value = ctx.firma_id;
            // A LagerId that is null, zero or negative is stored as NULL.
            cmd.Parameters.Add("@lager_id", SqlDbType.Int).Value =
                auftrag.LagerId is > 0 ? (object)auftrag.LagerId.Value : DBNull.Value;
            cmd.Parameters.Add("@gebaeude", SqlDbType.NVarChar, 200).Value =
                (object?)auftrag.Gebaeude ?? DBNull.Value;
            cmd.Parameters.Add("@regal", SqlDbType.NVarChar, 200).Value =
                (object?)auftrag.Regal ?? DBNull.Value;
            // A null title becomes an empty string, while building, shelf and description become
            // NULL.
            cmd.Parameters.Add("@titel", SqlDbType.NVarChar, 200).Value =
                auftrag.Titel ?? string.Empty;
            // Length -1 declares nvarchar(max), so the description is not cut to a fixed size.
            cmd.Parameters.Add("@beschreibung", SqlDbType.NVarChar, -1).Value =
                (object?)auftrag.Beschreibung ?? DBNull.Value;
            // The operation id is what LiesFotoNachVorgangAsync later matches on.
            cmd.Parameters.Add("@vorgang", SqlDbType.UniqueIdentifier).Value    = auftrag.VorgangId;
            // DateTime2 carries the UTC value from DateTime.UtcNow at its full precision.
            cmd.Parameters.Add("@jetzt", SqlDbType.DateTime2).Value             = jetzt;
            cmd.Parameters.Add("@benutzer", SqlDbType.UniqueIdentifier).Value   = ctx.UserId;
        }

        /// <summary>
        /// Schreibt das Bild und ggf. die Preview. Die Preview ist NULL, wenn der
        /// Aufrufer keine gesendet hat; Anzeigepfade liefern dann das Bild selbst.
        /// </summary>
        private static async Task SchreibeDateiAsync(SqlConnection con, SqlTransaction tx, int firmaId,
                                                     int fotoId, byte[] bild, byte[]? vorschau, bool neu)
        {
            // Bei einer Änderung ist die Zeile schon da und wird überschrieben;
            // einfügen würde gegen den Primärschlüssel laufen.
            if (!neu)
            {
                // Existing photos get the UPDATE first, which keeps the file row's key.
                await using var aendern = con.CreateCommand();
                aendern.Transaction = tx;
                aendern.CommandText =
                    "UPDATE dbo.[" + TblDatei + "]\r\n" +
                    "SET bild = @bild, vorschau = @vorschau, groesse_bytes = @groesse\r\n" +
                    "WHERE lager_foto_id = @id AND firma_id = @firma_id;";
                DateiParameter(aendern, firmaId, fotoId, bild, vorschau);
                // One updated row ends the method. Zero rows means the photo had no file row yet,
                // and the INSERT below creates it.
                if (await aendern.ExecuteNonQueryAsync() == 1) return;
            }

            // Reached for new photos and for existing photos without a file row.
            await using var einfuegen = con.CreateCommand();
            einfuegen.Transaction = tx;
            einfuegen.CommandText =
                "INSERT INTO dbo.[" + TblDatei + "] (lager_foto_id, firma_id, bild, vorschau, groesse_bytes)\r\n" +
                "VALUES (@id, @firma_id, @bild, @vorschau, @groesse);";
            DateiParameter(einfuegen, firmaId, fotoId, bild, vorschau);
            await einfuegen.ExecuteNonQueryAsync();
        }

        /// <summary>Ein Parameter-Satz, den Einfügen und Ändern der Datei gemeinsam benutzen.</summary>
        private static void DateiParameter(SqlCommand cmd, int firmaId, int fotoId, byte[] bild, byte[]? vorschau)
        {
            // Shared by both statements, so UPDATE and INSERT store identical values.
            cmd.Parameters.Add("@id", SqlDbType.Int).Value         = fotoId;
            cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value   = firmaId;
            cmd.Parameters.Add("@bild", SqlDbType.VarBinary, -1).Value    = bild;
            // A missing preview is stored as NULL, which GetLagerFotoBildAsync answers with the
            // image itself.
            cmd.Parameters.Add("@vorschau", SqlDbType.VarBinary, -1).Value = (object?)vorschau ?? DBNull.Value;
            // The file row's size is the image length; the preview is not counted.
            cmd.Parameters.Add("@groesse", SqlDbType.Int).Value            = bild.Length;
        }

        /// <summary>
        /// Legt die neuen Lagerorte in der Reihenfolge der Eingabe an und schreibt
        /// zu jedem einen Historieneintrag.
        /// </summary>
        private async Task<List<LagerOrt>> LegeLagerorteAnAsync(SqlConnection con, SqlTransaction tx,
                                                                SqlAutoCommandBuilder.SqlRepoContext ctx,
                                                                RegalfotoSpeicherauftrag auftrag, DateTime jetzt)
        {
            var angelegt = new List<LagerOrt>();
            // Without new locations no insert plans are built and an empty list is returned.
            if (auftrag.NeueLagerorte.Count == 0) return angelegt;

            // Both plans are built on the open connection inside the transaction before the loop,
            // and are reused for every location.
            SqlAutoCommandBuilder.SqlInsertPlan<LagerOrt> ortPlan =
                await _builder.BuildInsertAsync<LagerOrt>(con, TblOrt, tx);
            SqlAutoCommandBuilder.SqlInsertPlan<LagerplatzHistorie> historiePlan =
                await _builder.BuildInsertAsync<LagerplatzHistorie>(con, TblHistorie, tx);

            foreach (RegalfotoNeuerLagerort neu in auftrag.NeueLagerorte)
            {
                LagerOrt ort = neu.Ort;
                // Firm and user are taken from the context, overwriting whatever the request
                // carried.
                ort.FirmaId = ctx.firma_id;
                ort.UserId  = ctx.UserId;
                await using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText  = ortPlan.Sql;
                    ortPlan.FillParams(cmd, ort, ctx);
                    // The new location id is the scalar returned by the plan's SQL and is written
                    // onto the request object, where the markings step reads it.
                    ort.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                }

                LagerplatzHistorie historie = neu.Historie;
                historie.FirmaId      = ctx.firma_id;
                // The history entry is linked to the location id just created, replacing any
                // earlier value.
                historie.LagerortId   = ort.Id;
                historie.BenutzerId   = ctx.UserId;
                // A timestamp supplied by the caller is kept; only the default value is replaced
                // by the save time.
                if (historie.Zeitstempel == default)
                    historie.Zeitstempel = jetzt;
                await using (var hcmd = con.CreateCommand())
                {
                    hcmd.Transaction = tx;
                    hcmd.CommandText  = historiePlan.Sql;
                    historiePlan.FillParams(hcmd, historie, ctx);
                    // The history id is written back onto the request object, which is why
                    // StelleIdsWiederHer resets it after a failed save.
                    historie.Id = Convert.ToInt32(await hcmd.ExecuteScalarAsync());
                }

                // The result lists the created locations in input order.
                angelegt.Add(ort);
            }
            return angelegt;
        }

        /// <summary>
        /// Ersetzt alle Markierungen des Fotos: zuerst die alten weg, dann die neuen.
        /// </summary>
        private static async Task ErsetzeMarkierungenAsync(SqlConnection con, SqlTransaction tx, int firmaId,
                                                           int fotoId, int bildversion,
                                                           RegalfotoSpeicherauftrag auftrag)
        {
            // Deletes every marking of the photo within the firm, so the request's list becomes
            // the complete new set.
            await using (var loeschen = con.CreateCommand())
            {
                loeschen.Transaction = tx;
                loeschen.CommandText =
                    "DELETE FROM dbo.[" + TblMarkierung + "]\r\n" +
                    "WHERE firma_id = @firma_id AND lager_foto_id = @id;";
                loeschen.Parameters.AddWithValue("@firma_id", firmaId);
                loeschen.Parameters.AddWithValue("@id",       fotoId);
                await loeschen.ExecuteNonQueryAsync();
            }

            // Maps each new-location key to the id assigned in LegeLagerorteAnAsync; keys are
            // compared ordinally, and a duplicate key throws, which rolls the save back.
            Dictionary<string, int> neueIds = auftrag.NeueLagerorte
                .ToDictionary(n => n.Schluessel, n => n.Ort.Id, StringComparer.Ordinal);

            foreach (RegalfotoMarkierungEingabe m in auftrag.Markierungen)
            {
                // A positive LagerortId points at an existing location; otherwise the key is
                // looked up, and an unknown key throws KeyNotFoundException.
                int lagerortId = m.LagerortId is > 0 ? m.LagerortId.Value : neueIds[m.NeuerLagerortSchluessel!];

                await using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText =
                    "INSERT INTO dbo.[" + TblMarkierung + "]\r\n" +
                    "    (firma_id, lager_foto_id, lagerort_id, bildversion, x_rel, y_rel, breite_rel, hoehe_rel, ebene, fach, sortierung)\r\n" +
                    "VALUES\r\n" +
                    "    (@firma_id, @foto_id, @lagerort_id, @bildversion, @x, @y, @b, @h, @ebene, @fach, @sortierung);";
                cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value      = firmaId;
                cmd.Parameters.Add("@foto_id", SqlDbType.Int).Value       = fotoId;
                cmd.Parameters.Add("@lagerort_id", SqlDbType.Int).Value   = lagerortId;
                // Each marking records the image version it was drawn on; after a save without a
                // new image it is the unchanged version.
                cmd.Parameters.Add("@bildversion", SqlDbType.Int).Value   = bildversion;
                // X und Y werden auf null begrenzt.
                cmd.Parameters.Add("@x", SqlDbType.Float).Value           = RegalfotoAuftragsRegeln.AufNullBegrenzt(m.XRel);
                // AufNullBegrenzt is applied to X and Y only, while width and height are stored as
                // given.
                cmd.Parameters.Add("@y", SqlDbType.Float).Value           = RegalfotoAuftragsRegeln.AufNullBegrenzt(m.YRel);
                cmd.Parameters.Add("@b", SqlDbType.Float).Value           = m.BreiteRel;
                cmd.Parameters.Add("@h", SqlDbType.Float).Value           = m.HoeheRel;
                // Missing level or compartment values are stored as NULL.
                cmd.Parameters.Add("@ebene", SqlDbType.Int).Value         = (object?)m.Ebene   ?? DBNull.Value;
                cmd.Parameters.Add("@fach", SqlDbType.Int).Value          = (object?)m.Fach    ?? DBNull.Value;
                // Sortierung is what the read methods order by before id.
                cmd.Parameters.Add("@sortierung", SqlDbType.Int).Value    = m.Sortierung;
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Reads every row of the command's result, maps each one through SqlModelMapper, and
        /// disposes the reader before returning.
        /// </summary>
        private static async Task<List<T>> LiesAlleAsync<T>(SqlCommand cmd) where T : new()
        {
            var liste = new List<T>();
            await using SqlDataReader reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                liste.Add(SqlModelMapper.Map<T>(reader));
            }
            return liste;
        }

        #endregion

        #region Ergebnisse

        /// <summary>
        /// Carries the reason text for input errors, unknown locations and a missing migration.
        /// </summary>
        private static RegalfotoSpeicherErgebnis Ungueltig(string grund) => new RegalfotoSpeicherErgebnis
        {
            Status = RegalfotoSpeicherStatus.Ungueltig,
            Grund  = grund
        };

        /// <summary>
        /// Der Konflikt meldet den Stand des gelesenen Fotos; fehlt das Foto,
        /// sind Stand und Bildversion 0.
        /// </summary>
        private static RegalfotoSpeicherErgebnis Konflikt(int fotoId, LagerFoto? aktuell) => new RegalfotoSpeicherErgebnis
        {
            Status          = RegalfotoSpeicherStatus.Konflikt,
            FotoId          = fotoId,
            Aenderungsstand = aktuell?.Aenderungsstand ?? 0,
            Bildversion     = aktuell?.Bildversion ?? 0
        };

        /// <summary>
        /// Puts back the location id, history id and history location id captured before the save,
        /// undoing the assignments made inside a rolled-back transaction.
        /// </summary>
        private static void StelleIdsWiederHer(IEnumerable<(RegalfotoNeuerLagerort Neu, int OrtId, int HistorieId, int? HistorieOrtId)> vorher)
        {
            foreach ((RegalfotoNeuerLagerort neu, int ortId, int histId, int? histOrtId) in vorher)
            {
                neu.Ort.Id = ortId;
                neu.Historie.Id = histId;
                neu.Historie.LagerortId = histOrtId;
            }
        }

        /// <summary>
        /// Used both after an exception and for results other than Gespeichert.
        /// </summary>
        private static async Task RollbackStillAsync(SqlTransaction tx)
        {
            // Ist die Transaktion bereits beendet oder die Verbindung weg, wird
            // der Fehler des Rollbacks still übergangen.
            try { await tx.RollbackAsync(); }
            catch (InvalidOperationException) { }
            catch (SqlException) { }
        }

        #endregion
    }
}
