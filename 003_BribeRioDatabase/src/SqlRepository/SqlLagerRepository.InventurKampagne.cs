/*
 * Provides the inventory campaign pilot's persistence on a shared SQL connection factory: writing
 * the booked net purchase price of a count position, reading and writing campaign protocol
 * entries, reopening a campaign together with its protocol row, and booking count differences into
 * stock. Calls that touch the campaign and protocol tables run through ProtokollTabellen, which
 * turns a missing-table error into domain exceptions. Reopening and booking each run in one
 * serializable transaction on one connection. Booking locks each stock row, updates stock, writes
 * a movement and marks the position, so a rejection or failure at any position leaves none of them
 * applied. Context-scoped calls take the firma from GetCtx, while booking uses the firma carried
 * in the order.
 */
#nullable enable
using System.Data;
using Microsoft.Data.SqlClient;
using SharedInventur = BribeRio.SharedModels.Lager.Inventur;
using Kampagne = BribeRio.SharedModels.Lager.Inventur.Kampagne;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL-Implementierung (Pilot-Ausbau): IST-Bewertungsdaten auf der Inventurposition
/// (EK netto), die Persistenz des Methodik-Pilots
/// (Protokoll und Wieder-öffnen) sowie die referenzsichere Buchung.
/// </summary>
public partial class SqlLagerRepository
{
    // =====================================================================
    // IST-Bewertung (Feld 3)
    // =====================================================================

    public Task<bool> UpdateInventurPositionBewertungAsync(int positionId, decimal? ekNetto)
        => BewertungsSpalten(async () =>
        {
            // The row is matched by both id and the context firma, so a position id belonging to
            // another firma changes nothing.
            var ctx = GetCtx();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
UPDATE dbo.[inventur_positionen] SET ek_netto_gebucht = @ek
WHERE id = @id AND firma_id = @firma_id;";
            // A null ekNetto is sent as DBNull and clears the stored price rather than being
            // skipped.
            cmd.Parameters.Add(new SqlParameter("@ek", SqlDbType.Decimal)
            { Precision = 18, Scale = 4, Value = (object?)ekNetto ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = positionId });
            cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
            var anzahl = await cmd.ExecuteNonQueryAsync();
            // True when at least one row matched; false for an unknown id or a position of a
            // different firma.
            return anzahl > 0;
        });

    // =====================================================================
    // Pilot: Kampagnen-Protokoll & Wieder-öffnen
    // =====================================================================

    private static async Task<T> ProtokollTabellen<T>(Func<Task<T>> aufruf)
    {
        // Runs the given database call and translates only SQL Server error 208 (invalid object
        // name); every other exception passes through untouched.
        try { return await aufruf(); }
        catch (SqlException ex) when (ex.Number == 208 &&
                                      ex.Message.Contains(TblKampagneProtokoll, StringComparison.OrdinalIgnoreCase))
        {
            // The protocol-table filter is checked first because the broader inventur_kampagne
            // filter below also matches an error naming inventur_kampagne_protokoll; swapping them
            // would report a missing protocol table as missing campaigns.
            throw new Kampagne.InventurProtokollNichtVerfuegbarException(ex);
        }
        catch (SqlException ex) when (ex.Number == 208 &&
                                      ex.Message.Contains("inventur_kampagne", StringComparison.OrdinalIgnoreCase))
        {
            // Any other 208 error whose message names an inventur_kampagne table, such as
            // inventur_kampagnen, becomes the campaigns-unavailable exception; a 208 naming
            // neither propagates unchanged.
            throw new Kampagne.InventurKampagnenNichtVerfuegbarException(ex);
        }
    }

    /// <summary>
    /// Returns every protocol entry of one campaign for the context firma, newest first, with
    /// descending id as a tie-breaker for equal timestamps; an unknown campaign gives an empty
    /// list.
    /// </summary>
    public Task<List<Kampagne.InventurKampagneProtokollEintrag>> GetInventurKampagneProtokollAsync(int kampagneId)
        => ProtokollTabellen(async () =>
        {
            var ctx = GetCtx();
            var liste = new List<Kampagne.InventurKampagneProtokollEintrag>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT id, firma_id, kampagne_id, aktion, von_status, nach_status, anzahl, vorher, nachher, begruendung, detail,
       benutzer_id, benutzer_name, zeitpunkt
FROM dbo.[inventur_kampagne_protokoll]
WHERE firma_id = @firma AND kampagne_id = @kampagne
ORDER BY zeitpunkt DESC, id DESC;";
            cmd.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = ctx.firma_id });
            cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = kampagneId });
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var eintrag = SqlModelMapper.Map<Kampagne.InventurKampagneProtokollEintrag>(r);
                eintrag.Zeitpunkt = SqlModelMapper.NormalizeSqlDateTime(eintrag.Zeitpunkt);
                liste.Add(eintrag);
            }
            return liste;
        });

    /// <summary>
    /// Stores one protocol entry and returns the same instance with FirmaId and Id filled in.
    /// </summary>
    public Task<Kampagne.InventurKampagneProtokollEintrag> InsertInventurKampagneProtokollAsync(
        Kampagne.InventurKampagneProtokollEintrag eintrag)
        => ProtokollTabellen(async () =>
        {
            ArgumentNullException.ThrowIfNull(eintrag);
            var ctx = GetCtx();
            // The caller's FirmaId is overwritten with the context firma before the parameters are
            // built, so the row is always stored under the current firma.
            eintrag.FirmaId = ctx.firma_id;
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = ProtokollInsertSql;
            // ProtokollParameter takes the action and both statuses as separate arguments; this
            // call passes the entry's own AktionInt, VonStatus and NachStatus.
            ProtokollParameter(cmd, eintrag, eintrag.AktionInt, eintrag.VonStatus, eintrag.NachStatus);
            // The new id comes back as the scalar result of ProtokollInsertSql and is written into
            // the entry that is returned.
            eintrag.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            return eintrag;
        });

    /// <summary>
    /// Binds every protocol column except id; nullable values become DBNull and are stored as NULL,
    /// a missing BenutzerName is stored as an empty string, and Zeitpunkt is always sent.
    /// </summary>
    private static void ProtokollParameter(SqlCommand cmd, Kampagne.InventurKampagneProtokollEintrag e,
                                           int aktion, int? von, int? nach)
    {
        cmd.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = e.FirmaId });
        cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = e.KampagneId });
        cmd.Parameters.Add(new SqlParameter("@aktion", SqlDbType.Int) { Value = aktion });
        cmd.Parameters.Add(new SqlParameter("@von", SqlDbType.Int) { Value = (object?)von ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@nach", SqlDbType.Int) { Value = (object?)nach ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@anzahl", SqlDbType.Int) { Value = (object?)e.Anzahl ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@vorher", SqlDbType.NVarChar, 200) { Value = (object?)e.Vorher ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@nachher", SqlDbType.NVarChar, 200) { Value = (object?)e.Nachher ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@begruendung", SqlDbType.NVarChar, 1000) { Value = (object?)e.Begruendung ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@detail", SqlDbType.NVarChar, 1000) { Value = (object?)e.Detail ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@benutzer", SqlDbType.UniqueIdentifier) { Value = (object?)e.BenutzerId ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 200) { Value = e.BenutzerName ?? "" });
        cmd.Parameters.Add(new SqlParameter("@zeit", SqlDbType.DateTime2) { Value = e.Zeitpunkt });
    }

    /// <summary>
    /// Reopens a campaign by setting status 1 and clearing abgeschlossen_am, then writes the
    /// WiederOeffnen protocol row, both in one serializable transaction. Returns false with nothing
    /// written when the campaign does not qualify. Returns true once committed, with eintrag.Id set
    /// to the new protocol id or to 0.
    /// </summary>
    public Task<bool> UpdateInventurKampagneWiederOeffnenAsync(int kampagneId,
        Kampagne.InventurKampagneProtokollEintrag eintrag)
        => ProtokollTabellen(async () =>
        {
            ArgumentNullException.ThrowIfNull(eintrag);
            var ctx = GetCtx();
            eintrag.FirmaId = ctx.firma_id;

            // Matches only a campaign of the context firma that is not in status 3 or 4, is not
            // archived and is not blocked. A booked position without a campaign blocks it when
            // einzelinventur is 2 and intern_status is 2. A booked position of this campaign also
            // blocks it when its gezaehlt_am lies between gueltig_von and gueltig_bis of another
            // non-archived campaign that is not in status 3; a NULL bound counts as open.
            const string updSql = @"
UPDATE dbo.[inventur_kampagnen]
SET status = 1, abgeschlossen_am = NULL, zuletzt_geaendert_am = @zeit, zuletzt_benutzer = @name
WHERE id = @id AND firma_id = @firma
  AND status <> 3 AND status <> 4 AND ISNULL(archiviert, 0) = 0
  AND NOT EXISTS (SELECT 1
                  FROM dbo.[inventur_positionen] pos
                  JOIN dbo.[inventur_kampagnen] q ON q.firma_id = pos.firma_id
                  WHERE pos.firma_id = @firma AND ISNULL(pos.bestand_korrigiert, 0) = 1
                    AND q.firma_id = @firma AND q.status <> 3 AND q.archiviert = 0
                    AND ((pos.kampagne_id IS NULL AND pos.einzelinventur = 2
                          AND ISNULL(pos.intern_status, 0) = 2)
                         OR (pos.kampagne_id = @id AND q.id <> @id
                             AND (q.gueltig_von IS NULL OR q.gueltig_von <= pos.gezaehlt_am)
                             AND (q.gueltig_bis IS NULL OR pos.gezaehlt_am <= q.gueltig_bis))));";

            // The protocol row stores the enum's WiederOeffnen value as aktion, while nach_status
            // is fixed to 1 in the SQL rather than taken from the entry.
            var aktion = (int)Kampagne.InventurProtokollAktion.WiederOeffnen;
            // This SELECT writes the entry only when the campaign has status 1 and no booked
            // position blocks it. It runs after the UPDATE has set status 1, so a successful
            // reopen inserts one row.
            const string protSql = @"
INSERT INTO dbo.[inventur_kampagne_protokoll]
    (firma_id, kampagne_id, aktion, von_status, nach_status, anzahl, vorher, nachher, begruendung, detail,
     benutzer_id, benutzer_name, zeitpunkt)
OUTPUT INSERTED.id
SELECT @firma, @id, @aktion, @von, 1, NULL, NULL, NULL, @begruendung, NULL, @benutzer, @name, @zeit
FROM dbo.[inventur_kampagnen] k
WHERE k.id = @id AND k.firma_id = @firma AND k.status = 1 AND k.status <> 4
  AND ISNULL(k.archiviert, 0) = 0
  AND NOT EXISTS (
      SELECT 1
      FROM dbo.[inventur_positionen] pos
      JOIN dbo.[inventur_kampagnen] q ON q.firma_id = pos.firma_id
      WHERE pos.firma_id = @firma AND ISNULL(pos.bestand_korrigiert, 0) = 1
        AND q.firma_id = @firma AND q.status <> 3 AND q.archiviert = 0
        AND ((pos.kampagne_id IS NULL AND pos.einzelinventur = 2
              AND ISNULL(pos.intern_status, 0) = 2)
             OR (pos.kampagne_id = @id AND q.id <> @id
                 AND (q.gueltig_von IS NULL OR q.gueltig_von <= pos.gezaehlt_am)
                 AND (q.gueltig_bis IS NULL OR pos.gezaehlt_am <= q.gueltig_bis))));";

            await using var con = _connectionFactory();
            await con.OpenAsync();
            // Serializable isolation keeps the rows read by both NOT EXISTS checks from changing
            // between the UPDATE and the protocol INSERT, so the second check sees the same state
            // as the first.
            await using var tx = (SqlTransaction)await con.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

            await using (var cmd = con.CreateCommand())
            {
                // Each command has to be enlisted explicitly: SqlClient refuses to run a command
                // on a connection with a pending transaction unless its Transaction property is
                // set.
                cmd.Transaction = tx;
                cmd.CommandText = updSql;
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = kampagneId });
                cmd.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = ctx.firma_id });
                cmd.Parameters.Add(new SqlParameter("@zeit", SqlDbType.DateTime2) { Value = eintrag.Zeitpunkt });
                cmd.Parameters.Add(new SqlParameter("@benutzer", SqlDbType.UniqueIdentifier) { Value = (object?)eintrag.BenutzerId ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 200) { Value = eintrag.BenutzerName ?? "" });
                // Zero rows means the campaign is missing, belongs to another firma, is in status
                // 3 or 4, is archived or is blocked. The rollback ends the transaction before
                // false is returned, and no protocol row is written.
                if (await cmd.ExecuteNonQueryAsync() <= 0)
                {
                    await tx.RollbackAsync();
                    return false;
                }
            }

            await using (var cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = protSql;
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = kampagneId });
                cmd.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = ctx.firma_id });
                cmd.Parameters.Add(new SqlParameter("@aktion", SqlDbType.Int) { Value = aktion });
                // VonStatus comes from the caller's entry; neither statement reads the campaign's
                // status from before the UPDATE.
                cmd.Parameters.Add(new SqlParameter("@von", SqlDbType.Int) { Value = (object?)eintrag.VonStatus ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@begruendung", SqlDbType.NVarChar, 1000) { Value = (object?)eintrag.Begruendung ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@benutzer", SqlDbType.UniqueIdentifier) { Value = (object?)eintrag.BenutzerId ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 200) { Value = eintrag.BenutzerName ?? "" });
                cmd.Parameters.Add(new SqlParameter("@zeit", SqlDbType.DateTime2) { Value = eintrag.Zeitpunkt });
                var eventId = await cmd.ExecuteScalarAsync();
                // If the INSERT's SELECT finds no qualifying campaign row, the scalar is null and
                // Id becomes 0, yet the reopen is still committed below.
                eintrag.Id = eventId is null || eventId is DBNull ? 0 : Convert.ToInt32(eventId);
            }
            await tx.CommitAsync();
            return true;
        });

    // =====================================================================
    // Referenzsichere Inventur-Buchung (Feld 4) — reine Funktionen liegen in
    // SharedModels.Lager.Inventur.InventurBuchung (testbar)
    // =====================================================================

    public async Task<SharedInventur.InventurBuchungsErgebnis> BucheInventurdifferenzenAsync(
        SharedInventur.InventurBuchungsAuftrag auftrag)
    {
        // The order is validated by the shared pure function before any connection is opened. A
        // rejection returns its message, or an empty string when there is none, together with the
        // error, and nothing in the database is touched.
        var p = SharedInventur.InventurBuchung.PruefeAuftrag(auftrag);
        if (p.Fehler != null)
            return SharedInventur.InventurBuchungsErgebnis.Abgelehnt(p.Meldung ?? "", p.Fehler);

        await using var con = _connectionFactory();
        await con.OpenAsync();
        // One serializable transaction spans all positions, so every position of the order is
        // booked together or not at all.
        await using var tx = (SqlTransaction)await con.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        try
        {
            var nowUtc = DateTime.UtcNow;
            // The column check runs once per call; when ek_netto_gebucht is absent,
            // MarkierePositionGebuchtAsync gets null and leaves the column out of its UPDATE.
            var ekSpalteVorhanden = await HatSpalteAsync(con, tx, "inventur_positionen", "ek_netto_gebucht");
            var einbuchungIds = new List<int>();
            int gebucht = 0, uebersprungen = 0;

            foreach (var pos in auftrag.Positionen)
            {
                // The stock row is read with an update lock before any decision, so a parallel
                // booking of the same product and place waits until this transaction ends. The
                // same value later becomes BestandVorher of the movement.
                var bestand = await GetBestandMengeMitSperreAsync(con, tx, auftrag.FirmaId, pos.ProduktId, pos.LagerOrtId);

                // A matching count is still marked booked, with difference 0, and counted as
                // skipped; no stock change or movement is written for it.
                if (SharedInventur.InventurBuchung.IstUebereinstimmung(pos))
                {
                    await MarkierePositionGebuchtAsync(con, tx, auftrag.FirmaId, pos.PositionId, pos.IstMenge, 0, nowUtc,
                        ekSpalteVorhanden ? (decimal?)(pos.EkNetto ?? 0m) : null);
                    uebersprungen++;
                    continue;
                }

                var uebernahme = SharedInventur.InventurBuchung.IstUebernahmeSachlichZulaessig(pos, auftrag.Detailkonzept);
                // Returning here without a commit leaves the transaction open; disposing it when
                // the method ends rolls back every position already booked in this call.
                if (uebernahme != null)
                    return SharedInventur.InventurBuchungsErgebnis.Abgelehnt(uebernahme, Konflikt(pos, bestand));
                // The difference is measured against the expected quantity, not against the locked
                // stock: Soll 10 and Ist 7 give -3.
                var differenz = pos.IstMenge - pos.SollMenge;
                // Rejects when the difference would drive the current stock below zero. For
                // example, stock 2 with difference -3 gives -1, and the whole order is rolled
                // back.
                if (bestand + differenz < 0)
                    return SharedInventur.InventurBuchungsErgebnis.Abgelehnt(
                        SharedInventur.InventurBuchungsMeldungen.NegativerBestand(pos.ProduktLabel), Konflikt(pos, bestand));

                // The reference built from firma, inventory and position id is used for both the
                // stock update and the movement. A non-blank order note is appended after a middle
                // dot.
                var refText = SharedInventur.InventurBuchung.BildeReferenz(auftrag.FirmaId, auftrag.InventurId, pos.PositionId);
                var notiz = string.IsNullOrWhiteSpace(auftrag.Notiz) ? refText : $"{refText} · {auftrag.Notiz}";

                // OhneProtokoll is true, and the movement for this change is inserted explicitly
                // below with its inventory and position ids; NeuMenge carries the counted quantity
                // and Delta the difference to Soll.
                var upsert = new SharedInventur.BestandsUpsert
                {
                    FirmaId = auftrag.FirmaId,
                    ProduktId = pos.ProduktId,
                    LagerOrtId = pos.LagerOrtId,
                    Delta = differenz,
                    NeuMenge = pos.IstMenge,
                    EkNetto = pos.EkNetto ?? 0m,
                    EkBrutto = pos.EkBrutto ?? 0m,
                    UserId = auftrag.BenutzerId,
                    Referenz = refText,
                    Notiz = notiz,
                    Datum = auftrag.Datum,
                    NeueEk = pos.EkNetto,
                    BrutProz = pos.MwstProzent,
                    MarkeId = pos.MarkeId,
                    OhneProtokoll = true,
                };

                var (_, bewegungId) = await UpsertBestandInRahmenAsync(con, tx, upsert);

                // INSERT IMMER (sonst kein nachvollziehbarer Audit-Nachweis) — mit Rollback bei Fehlschlag.
                var bev = new BribeRio.SharedModels.Lagerbewegung
                {
                    FirmaId = auftrag.FirmaId,
                    ProduktId = pos.ProduktId,
                    LagerOrtVonId = null,
                    LagerOrtNachId = pos.LagerOrtId,
                    MengeDelta = Math.Abs(differenz),
                    Datum = auftrag.Datum,
                    Referenz = refText,
                    Notiz = notiz,
                    UserId = auftrag.BenutzerId,
                    BewegungTyp = (int)BribeRio.SharedModels.Lager.LagerbewegungTyp.Inventur,
                    BestandVorher = bestand,
                    BestandNachher = pos.IstMenge,
                    InventurId = auftrag.InventurId,
                    InventurPositionId = pos.PositionId,
                };
                // MengeDelta holds the absolute difference, so the direction shows only through
                // BestandVorher and BestandNachher: stock 10 counted as 7 stores delta 3, before
                // 10 and after 7.
                var einbuchungsId = await InsertBewegungMitIdAsync(con, tx, bev);

                // Marking happens after the stock change in the same transaction. If the position
                // was booked meanwhile or its ist_menge changed, this throws, and the catch rolls
                // back everything.
                await MarkierePositionGebuchtAsync(con, tx, auftrag.FirmaId, pos.PositionId, pos.IstMenge, differenz,
                    nowUtc, ekSpalteVorhanden ? (decimal?)(pos.EkNetto ?? 0m) : null);

                gebucht++;
                // Only positive ids count toward the movement total in the result message, while
                // gebucht counts every booked position.
                if (einbuchungsId > 0)
                    einbuchungIds.Add(einbuchungsId);
            }

            // The commit is reached only after every position has passed; the result reports the
            // booked and skipped counts.
            await tx.CommitAsync();
            return SharedInventur.InventurBuchungsErgebnis.Ok(
                SharedInventur.InventurBuchungsMeldungen.Gebucht(gebucht, uebersprungen, einbuchungIds.Count), gebucht, uebersprungen);
        }
        catch
        {
            // Any exception, including the count-changed error from MarkierePositionGebuchtAsync,
            // rolls back every position of this call before it is rethrown.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Reads the stock quantity of one product at one place under UPDLOCK and ROWLOCK, which keeps
    /// the row locked for update until the transaction ends. When no row exists, the null scalar
    /// goes to SafeToLong with 0 as the fallback.
    /// </summary>
    private async Task<long> GetBestandMengeMitSperreAsync(SqlConnection con, SqlTransaction tx,
                                                           int firmaId, int produktId, int lagerOrtId)
    {
        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"
SELECT TOP 1 bestand_menge
FROM dbo.[lagerbestaende] WITH (UPDLOCK, ROWLOCK)
WHERE firma_id=@firma AND produkt_id=@pid AND lagerort_id=@loid;";
        cmd.Parameters.Add(new SqlParameter("@firma", System.Data.SqlDbType.Int) { Value = firmaId });
        cmd.Parameters.Add(new SqlParameter("@pid", System.Data.SqlDbType.Int) { Value = produktId });
        cmd.Parameters.Add(new SqlParameter("@loid", System.Data.SqlDbType.Int) { Value = lagerOrtId });
        var erg = await cmd.ExecuteScalarAsync();
        return SafeToLong(erg, 0L);
    }

    /// <summary>
    /// Inserts one movement inside the caller's transaction and returns its id from OUTPUT
    /// INSERTED.id, or 0 when no value comes back.
    /// </summary>
    private async Task<int> InsertBewegungMitIdAsync(SqlConnection con, SqlTransaction tx,
                                                     BribeRio.SharedModels.Lagerbewegung bev)
    {
        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"
INSERT INTO dbo.[lagerbewegungen]
    (firma_id, produkt_id, lagerort_von_id, lagerort_nach_id, menge_delta, datum, referenz, notiz, user_id,
     bewegung_typ, bestand_vorher, bestand_nachher, inventur_id, inventur_position_id)
OUTPUT INSERTED.id
VALUES
    (@firma, @pid, @von, @nach, @delta, @datum, @ref, @notiz, @user,
     @typ, @vorher, @nachher, @invid, @invposid);";
        cmd.Parameters.Add(new SqlParameter("@firma", System.Data.SqlDbType.Int) { Value = bev.FirmaId });
        cmd.Parameters.Add(new SqlParameter("@pid", System.Data.SqlDbType.Int) { Value = bev.ProduktId });
        cmd.Parameters.Add(new SqlParameter("@von", System.Data.SqlDbType.Int) { Value = (object?)bev.LagerOrtVonId ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@nach", System.Data.SqlDbType.Int) { Value = (object?)bev.LagerOrtNachId ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@delta", System.Data.SqlDbType.Int) { Value = bev.MengeDelta });
        cmd.Parameters.Add(new SqlParameter("@datum", System.Data.SqlDbType.DateTime2) { Value = bev.Datum });
        cmd.Parameters.Add(new SqlParameter("@ref", System.Data.SqlDbType.NVarChar, 200) { Value = bev.Referenz ?? "" });
        // Size -1 sends the note as NVARCHAR(MAX), so a reference combined with a long order note
        // is not limited to a fixed length.
        cmd.Parameters.Add(new SqlParameter("@notiz", System.Data.SqlDbType.NVarChar, -1) { Value = bev.Notiz ?? "" });
        cmd.Parameters.Add(new SqlParameter("@user", System.Data.SqlDbType.UniqueIdentifier) { Value = bev.UserId });
        cmd.Parameters.Add(new SqlParameter("@typ", System.Data.SqlDbType.Int) { Value = bev.BewegungTyp });
        cmd.Parameters.Add(new SqlParameter("@vorher", System.Data.SqlDbType.Int) { Value = (object?)bev.BestandVorher ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@nachher", System.Data.SqlDbType.Int) { Value = (object?)bev.BestandNachher ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@invid", System.Data.SqlDbType.Int) { Value = (object?)bev.InventurId ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@invposid", System.Data.SqlDbType.Int) { Value = (object?)bev.InventurPositionId ?? DBNull.Value });
        var erg = await cmd.ExecuteScalarAsync();
        return erg is null || erg is DBNull ? 0 : Convert.ToInt32(erg);
    }

    /// <summary>
    /// Marks a position as booked with timestamp, difference and, optionally, the net purchase
    /// price; it throws when no row qualifies.
    /// </summary>
    private async Task MarkierePositionGebuchtAsync(SqlConnection con, SqlTransaction tx,
                                                    int firmaId, int positionId, int istMenge,
                                                    int differenz, DateTime nowUtc, decimal? ekNetto)
    {
        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        // The ek_netto_gebucht assignment and its @ek parameter are added only together, when
        // ekNetto has a value, so the SQL text and the parameter list stay in step.
        cmd.CommandText = (@"
UPDATE dbo.[inventur_positionen]
SET bestand_korrigiert = 1,
    korrigiert_am      = @now,
    gebuchte_differenz = @diff" +
    (ekNetto.HasValue ? @",
    ek_netto_gebucht   = @ek" : "") + @"
WHERE id = @id AND firma_id = @firma AND ISNULL(bestand_korrigiert, 0) = 0
  AND ist_menge = @ist;");
        cmd.Parameters.Add(new SqlParameter("@now", System.Data.SqlDbType.DateTime2) { Value = nowUtc });
        cmd.Parameters.Add(new SqlParameter("@diff", System.Data.SqlDbType.Int) { Value = differenz });
        if (ekNetto.HasValue)
            cmd.Parameters.Add(new SqlParameter("@ek", System.Data.SqlDbType.Decimal) { Precision = 18, Scale = 4, Value = ekNetto.Value });
        cmd.Parameters.Add(new SqlParameter("@id", System.Data.SqlDbType.Int) { Value = positionId });
        cmd.Parameters.Add(new SqlParameter("@firma", System.Data.SqlDbType.Int) { Value = firmaId });
        cmd.Parameters.Add(new SqlParameter("@ist", System.Data.SqlDbType.Int) { Value = istMenge });
        var rows = await cmd.ExecuteNonQueryAsync();
        // Only an unbooked row whose ist_menge still equals the counted value being booked
        // qualifies. A second booking of the same position, or a recount from 12 to 14, finds zero
        // rows and throws.
        if (rows <= 0)
            throw new InvalidOperationException(
                SharedInventur.InventurBuchungsMeldungen.ZaehlungHatSichGeaendert(positionId, istMenge));
    }

    /// <summary>
    /// COL_LENGTH returns NULL when the table or column does not exist, so any non-null result
    /// means the column is present; the table name is prefixed with dbo.
    /// </summary>
    private static async Task<bool> HatSpalteAsync(SqlConnection con, SqlTransaction tx, string tabelle, string spalte)
    {
        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT COL_LENGTH(@tabelle, @spalte);";
        cmd.Parameters.Add(new SqlParameter("@tabelle", System.Data.SqlDbType.NVarChar, 200) { Value = "dbo." + tabelle });
        cmd.Parameters.Add(new SqlParameter("@spalte", System.Data.SqlDbType.NVarChar, 200) { Value = spalte });
        var erg = await cmd.ExecuteScalarAsync();
        return erg != null && erg is not DBNull;
    }
}
