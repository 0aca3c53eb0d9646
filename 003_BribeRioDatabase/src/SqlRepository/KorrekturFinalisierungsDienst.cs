/*
 * Finalizes invoice corrections and full cancellations (Vollstorno), each inside one SQL Server
 * transaction. Both entry points take an exclusive applock on the original, load the stored
 * operation rows and let FinalisierungsIdempotenz.Entscheide choose between replay, conflict,
 * blocked reconcile or takeover, then check preconditions under the lock. A takeover writes the
 * operation row as Started, inserts and tags the new document, links it, books a payment or
 * cancels the original, writes an outbox message and marks the operation Completed before commit.
 * Exceptions roll the transaction back, are logged on a separate connection and are rethrown;
 * statistics sync runs after commit and its errors are ignored.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Atomare Finalisierung der Rechnungskorrektur (Paket B Slice 2): genau eine
    /// Transaktion fuer Nummernvergabe, Naturalbruch-Summenbuchung, Linkanlage,
    /// Original-Storno-Statusabzug, Outbox und den dauerhaften Idempotenz-Vorgang.
    /// </summary>
    public static class KorrekturFinalisierungsDienst
    {
        /// <summary>
        /// Paket B Slice C: Vollstorno als der oberste Erstbeleg. Erzeugt einen
        /// Storno-Spiegel als eigenes finales Dokument. Keine Summenbuchung,
        /// kein Reko-Zahlungseingang — das Rueckabwicklungssignal ist der
        /// Vollstorno-Statusabzug des Originals.
        /// </summary>
        public static async Task<FinalisierungsErgebnis> FinalisiereVollstornoAsync(
            SqlDokumenteRepository dokumente,
            SqlDokumentLinksRepository links,
            int firmaId, Guid? userId,
            Dokument originalRechnung, Dokument stornoEntwurf,
            string neuerOriginalStatus, string linkType)
        {
            // The repositories and documents are dereferenced below, and a firm id of zero or less
            // is rejected, all before any connection is opened.
            if (dokumente == null) throw new ArgumentNullException(nameof(dokumente));
            if (links == null) throw new ArgumentNullException(nameof(links));
            if (originalRechnung == null) throw new ArgumentNullException(nameof(originalRechnung));
            if (stornoEntwurf == null) throw new ArgumentNullException(nameof(stornoEntwurf));
            if (firmaId <= 0) throw new ArgumentOutOfRangeException(nameof(firmaId));

            // Unlike FinalisiereKorrekturAsync, this path does not receive the draft id from the
            // caller; it takes it from KorrekturEntwurfIdentitaet.FuerVollstorno for this firm and
            // original. The second operation lookup, SetzeEntwurfIdAsync and the Completed update
            // are keyed on it.
            Guid entwurfId = KorrekturEntwurfIdentitaet.FuerVollstorno(firmaId, originalRechnung.ID);
            // Each call gets a fresh operation id. It is stored with the request and replaces the
            // old id when SchreibeVorgangStartedAsync reuses an earlier operation row.
            Guid vorgangId = Guid.NewGuid();
            // The hash covers the firm, the original, the draft id and the draft's totals and
            // positions. Entscheide can therefore compare a repeated request against the stored
            // BusinessPayloadHash.
            string hash = BerechneHash(firmaId, originalRechnung.ID, entwurfId, stornoEntwurf);
            var anforderung = new FinalisierungsAnforderung(vorgangId, entwurfId, hash);

            try
            {
                // ErzeugeVerbindung supplies a new connection, and every command below runs on it
                // inside tx. Leaving the using blocks without CommitAsync disposes the uncommitted
                // transaction, which rolls it back and releases the transaction-owned applock.
                using (SqlConnection con = dokumente.ErzeugeVerbindung())
                {
                    await con.OpenAsync();
                    using (SqlTransaction tx = (SqlTransaction)await con.BeginTransactionAsync())
                    {
                        // The lock is taken before any read, so two finalizations of the same
                        // original run one after the other. If the applock is not granted within
                        // five seconds, the method returns Sperrkonflikt and nothing has been
                        // written.
                        if (!await NimmSperreAsync(con, tx, firmaId, originalRechnung.ID))
                            return new FinalisierungsErgebnis(FinalisierungsErgebnisArt.Sperrkonflikt);

                        // There are two lookups, one by this call's operation id and one by the
                        // draft id. Each returns the newest matching row or null, and both feed
                        // the decision below.
                        GespeicherterFinalisierungsVorgang? jeVorgang =
                            await LadeVorgangAsync(con, tx, firmaId, "FinalisierungsVorgangId", vorgangId);
                        GespeicherterFinalisierungsVorgang? entwurfVorgang =
                            await LadeVorgangAsync(con, tx, firmaId, "KorrekturEntwurfId", entwurfId);

                        IdempotenzEntscheidung entscheidung =
                            FinalisierungsIdempotenz.Entscheide(anforderung, jeVorgang, entwurfVorgang);
                        // Only these three outcomes leave early. Any other Art falls through, and
                        // the request is taken over.
                        switch (entscheidung.Art)
                        {
                            case IdempotenzErgebnisArt.WiedergabeFertig:
                                // A replay returns the document id recorded by the earlier
                                // completed operation and writes nothing.
                                return new FinalisierungsErgebnis(FinalisierungsErgebnisArt.BereitsFinalisiert,
                                    entscheidung.KorrekturDokumentId);
                            case IdempotenzErgebnisArt.Konflikt:
                                return new FinalisierungsErgebnis(FinalisierungsErgebnisArt.Konflikt);
                            case IdempotenzErgebnisArt.Reconcile:
                                return new FinalisierungsErgebnis(FinalisierungsErgebnisArt.ReconcileBlockiert);
                        }

                        // UEBERNEHMEN — Vollstorno-Vorbedingungen.
                        bool? original = await LiesOriginalStorniertAsync(con, tx, firmaId, originalRechnung.ID);
                        // null means the original row does not exist for this firm, and true means
                        // it is already cancelled. Both end as Konflikt.
                        if (original == null || original.Value)
                            return new FinalisierungsErgebnis(FinalisierungsErgebnisArt.Konflikt);
                        // A full cancellation is refused in two cases: when the original's
                        // non-correction payments sum to more than half a cent, or when it already
                        // has a correction booking or a correction link.
                        if (await HatWirksameZahlungAsync(con, tx, firmaId, originalRechnung.ID)
                            || await HatVorgaengerkorrekturAsync(con, tx, firmaId, originalRechnung.ID))
                            return new FinalisierungsErgebnis(FinalisierungsErgebnisArt.GuardVerletzt);

                        // When Entscheide supplied a reusable earlier operation, its row is
                        // updated to this request; otherwise a new Started row is inserted. Either
                        // way, the row rolls back with everything else on failure.
                        await SchreibeVorgangStartedAsync(con, tx, firmaId, anforderung, originalRechnung.ID,
                            entscheidung.WiederverwendbarerVorgang?.FinalisierungsVorgangId);

                        // Storno-Spiegel insertieren.
                        Dokument storno = await dokumente.AddDokumentInTransactionAsync(stornoEntwurf, con, tx);
                        // This step needs the ID assigned by the insert, so it must follow
                        // AddDokumentInTransactionAsync.
                        await SetzeEntwurfIdAsync(con, tx, firmaId, storno.ID, entwurfId);

                        // Here the link goes from the original to the mirror, the opposite
                        // direction of the link written in FinalisiereKorrekturAsync.
                        await links.AddLinkInTransactionAsync(firmaId, originalRechnung.ID, storno.ID,
                            linkType, userId, con, tx);

                        // Sets Storniert and the given status on the original. This flag change is
                        // the reversal signal, since no payment is booked on this path.
                        await SetzeOriginalStorniertAsync(con, tx, firmaId, originalRechnung.ID, neuerOriginalStatus);

                        // The outbox row is written in the same transaction, so it commits or
                        // rolls back together with the finalization.
                        await SchreibeOutboxAsync(con, tx, firmaId, storno.ID, originalRechnung.ID, entwurfId);
                        // Completed is set by draft id once the document exists, recording its ID
                        // for later replays.
                        await SchreibeVorgangCompletedAsync(con, tx, firmaId, entwurfId, storno.ID);

                        await tx.CommitAsync();

                        // This runs after commit. An exception here is swallowed, so the caller
                        // still receives Finalisiert.
                        try { await dokumente.SyncStatistikNachFinalisierungAsync(storno); }
                        catch { /* Statistik-Sync darf die Finalisierung nicht verfaelschen. */ }

                        return new FinalisierungsErgebnis(FinalisierungsErgebnisArt.Finalisiert, storno.ID);
                    }
                }
            }
            catch (Exception ex)
            {
                // By this point the using blocks have disposed the transaction, so the failure row
                // is written on its own connection and survives the rollback. throw rethrows the
                // original exception unchanged. Early returns such as Sperrkonflikt or Konflikt
                // are not exceptions and are not logged.
                await ProtokolliereFehlerAsync(dokumente, firmaId, anforderung, originalRechnung.ID, ex);
                throw;
            }
        }

        /// <summary>
        /// Finalizes a correction document for an existing original, using the same lock and
        /// idempotency sequence as FinalisiereVollstornoAsync. The differences: the caller supplies
        /// the draft id, the document number is allocated under its own lock, and a non-zero
        /// zahlungsBetrag is booked as a correction payment on the original instead of cancelling
        /// it. nummernObergrenze limits the fallback number search; a null bound searches all
        /// numbers of the type.
        /// </summary>
        public static async Task<FinalisierungsErgebnis> FinalisiereKorrekturAsync(
            SqlDokumenteRepository dokumente,
            SqlDokumentLinksRepository links,
            int firmaId, Guid? userId,
            int originalDokumentId,
            Dokument korrekturEntwurf, Guid entwurfId,
            string linkType,
            decimal zahlungsBetrag, DateTime zahlungsdatum, int originalBelegId,
            string zahlungsBemerkungPraefix,
            int? nummernObergrenze)
        {
            if (dokumente == null) throw new ArgumentNullException(nameof(dokumente));
            if (links == null) throw new ArgumentNullException(nameof(links));
            if (korrekturEntwurf == null) throw new ArgumentNullException(nameof(korrekturEntwurf));
            if (firmaId <= 0) throw new ArgumentOutOfRangeException(nameof(firmaId));
            if (originalDokumentId <= 0) throw new ArgumentOutOfRangeException(nameof(originalDokumentId));
            if (entwurfId == Guid.Empty) throw new ArgumentOutOfRangeException(nameof(entwurfId));

            Guid vorgangId = Guid.NewGuid();
            string hash = BerechneHash(firmaId, originalDokumentId, entwurfId, korrekturEntwurf);
            var anforderung = new FinalisierungsAnforderung(vorgangId, entwurfId, hash);

            try
            {
                using (SqlConnection con = dokumente.ErzeugeVerbindung())
                {
                    await con.OpenAsync();
                    using (SqlTransaction tx = (SqlTransaction)await con.BeginTransactionAsync())
                    {
                        // 1. Lock ZUERST: jede Folgeentscheidung wird unter dem Lock gezogen.
                        if (!await NimmSperreAsync(con, tx, firmaId, originalDokumentId))
                            return new FinalisierungsErgebnis(FinalisierungsErgebnisArt.Sperrkonflikt);

                        // These rows are read under the lock, so the stored state cannot change
                        // between this read and the writes below.
                        GespeicherterFinalisierungsVorgang? jeVorgang =
                            await LadeVorgangAsync(con, tx, firmaId, "FinalisierungsVorgangId", vorgangId);
                        GespeicherterFinalisierungsVorgang? entwurfVorgang =
                            await LadeVorgangAsync(con, tx, firmaId, "KorrekturEntwurfId", entwurfId);

                        IdempotenzEntscheidung entscheidung =
                            FinalisierungsIdempotenz.Entscheide(anforderung, jeVorgang, entwurfVorgang);
                        switch (entscheidung.Art)
                        {
                            case IdempotenzErgebnisArt.WiedergabeFertig:
                                return new FinalisierungsErgebnis(FinalisierungsErgebnisArt.BereitsFinalisiert,
                                    entscheidung.KorrekturDokumentId);
                            case IdempotenzErgebnisArt.Konflikt:
                                return new FinalisierungsErgebnis(FinalisierungsErgebnisArt.Konflikt);
                            case IdempotenzErgebnisArt.Reconcile:
                                return new FinalisierungsErgebnis(FinalisierungsErgebnisArt.ReconcileBlockiert);
                        }

                        // UEBERNEHMEN: Vorbedingungen unter dem Lock ohne Vorabcheck ziehen.
                        bool? original = await LiesOriginalStorniertAsync(con, tx, firmaId, originalDokumentId);
                        // A missing or already cancelled original is a Konflikt, as on the
                        // Vollstorno path. For zero or positive amounts no further guard is
                        // checked.
                        if (original == null || original.Value)
                            return new FinalisierungsErgebnis(FinalisierungsErgebnisArt.Konflikt);

                        // Rest-Guard: Zahlung nur, wenn die naturale Ebene wirklich buchen kann.
                        if (zahlungsBetrag < 0)
                        {
                            // Only a negative amount is checked against the rest: the original's
                            // gross total and the sum of earlier correction bookings are read, and
                            // any entry in the list returned by RestbetragsGuard.PruefeDokument
                            // ends the call as GuardVerletzt.
                            decimal origBrutto = await LiesOriginalBruttoAsync(con, tx, firmaId, originalDokumentId);
                            decimal bereitsSigniert = await LiesKorrekturBuchungsSummeAsync(con, tx, firmaId, originalDokumentId);
                            if (RestbetragsGuard.PruefeDokument(origBrutto, bereitsSigniert, zahlungsBetrag).Count > 0)
                                return new FinalisierungsErgebnis(FinalisierungsErgebnisArt.GuardVerletzt);
                        }

                        await SchreibeVorgangStartedAsync(con, tx, firmaId, anforderung, originalDokumentId,
                            entscheidung.WiederverwendbarerVorgang?.FinalisierungsVorgangId);

                        // The number is secured before the insert and written back onto the draft,
                        // so the draft carries it into AddDokumentInTransactionAsync.
                        korrekturEntwurf.Nr = await SichereBelegnummerAsync(
                            con, tx, firmaId, korrekturEntwurf.DokumentTyp, korrekturEntwurf.Nr, nummernObergrenze);

                        Dokument korrektur = await dokumente.AddDokumentInTransactionAsync(
                            korrekturEntwurf, con, tx);
                        await SetzeEntwurfIdAsync(con, tx, firmaId, korrektur.ID, entwurfId);

                        // Here the link goes from the correction to the original, using the
                        // caller's linkType.
                        await links.AddLinkInTransactionAsync(firmaId, korrektur.ID, originalDokumentId,
                            linkType, userId, con, tx);

                        string? externalReferenceKey = null;
                        // A zero amount books nothing. Positive and negative amounts both create a
                        // payment on the original with Zahlungsart Rechnungskorrektur, the value
                        // that the payment queries in this class filter on.
                        if (zahlungsBetrag != 0)
                        {
                            // Example: correction ID 812 for original 77 gives REKO:812:ORIG:77.
                            // The invariant culture keeps the numbers free of group separators.
                            externalReferenceKey = string.Create(CultureInfo.InvariantCulture,
                                $"REKO:{korrektur.ID}:ORIG:{originalDokumentId}");
                            // EingangbuchId comes from originalBelegId. With the prefix "Korrektur
                            // zu" and number 1005, the remark reads "Korrektur zu 1005"; an empty
                            // or whitespace prefix leaves the remark null.
                            await dokumente.AddZahlungseingangInTransactionAsync(new ZahlungseingangModel
                            {
                                DokumentId = originalDokumentId,
                                EingangbuchId = originalBelegId,
                                Zahlungsdatum = zahlungsdatum,
                                Betrag = zahlungsBetrag,
                                Zahlungsart = "Rechnungskorrektur",
                                Bemerkung = !string.IsNullOrWhiteSpace(zahlungsBemerkungPraefix)
                                    ? string.Create(CultureInfo.InvariantCulture,
                                        $"{zahlungsBemerkungPraefix} {korrektur.Nr}")
                                    : null,
                                ExternalReferenceKey = externalReferenceKey,
                                ErfasstVon = nameof(KorrekturFinalisierungsDienst)
                            }, con, tx);
                        }

                        // The outbox message and Completed come last because both need the
                        // correction ID. They commit or roll back together with the document, link
                        // and payment.
                        await SchreibeOutboxAsync(con, tx, firmaId, korrektur.ID, originalDokumentId, entwurfId);
                        await SchreibeVorgangCompletedAsync(con, tx, firmaId, entwurfId, korrektur.ID);

                        await tx.CommitAsync();

                        // Post-commit handling matches the Vollstorno path: a sync error never
                        // changes the returned result.
                        try { await dokumente.SyncStatistikNachFinalisierungAsync(korrektur); }
                        catch { /* Statistik-Sync darf die Finalisierung nicht verfaelschen. */ }

                        return new FinalisierungsErgebnis(FinalisierungsErgebnisArt.Finalisiert, korrektur.ID);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failure logging matches the Vollstorno path and is keyed by originalDokumentId.
                await ProtokolliereFehlerAsync(dokumente, firmaId, anforderung, originalDokumentId, ex);
                throw;
            }
        }

        /// <summary>
        /// Sichert die Belegnummer unter einem Applock je Firma und Dokumenttyp in
        /// dieser Transaktion: die gewuenschte Nummer, sofern sie fuer den
        /// Dokumenttyp noch nicht existiert, sonst MAX(Nr)+1 unterhalb der Obergrenze.
        /// </summary>
        private static async Task<int> SichereBelegnummerAsync(
            SqlConnection con, SqlTransaction tx, int firmaId, string? dokumentTyp,
            int wunschNr, int? obergrenze)
        {
            // The applock resource is per firm and document type, for example OO:BelegNr:3:{type},
            // so concurrent allocations in one number range wait for each other until the owning
            // transaction ends. A null type gives an empty last segment.
            using (SqlCommand sperre = con.CreateCommand())
            {
                sperre.Transaction = tx;
                sperre.CommandText =
                    @"
DECLARE @r INT;
EXEC @r = sp_getapplock
    @Resource = @res, @LockMode = 'Exclusive',
    @LockOwner = 'Transaction', @LockTimeout = 5000;
SELECT @r;";
                sperre.Parameters.AddWithValue("@res",
                    string.Create(CultureInfo.InvariantCulture, $"OO:BelegNr:{firmaId}:{dokumentTyp}"));
                int r = Convert.ToInt32(await sperre.ExecuteScalarAsync());
                // sp_getapplock returns 0 or 1 when the lock is granted and a negative code on
                // timeout, deadlock or error. Unlike NimmSperreAsync, this method throws, and the
                // caller logs the exception and rethrows it after rollback.
                if (r < 0)
                    throw new InvalidOperationException("Nummernkreis-Sperre nicht erhalten.");
            }

            using (SqlCommand nummer = con.CreateCommand())
            {
                nummer.Transaction = tx;
                // Examples: a wish of 0 or less always takes the fallback, and a free wish of 17
                // returns 17. If 17 exists and the type holds 5, 12 and 950 with bound 900, MAX
                // over numbers below 900 is 12, so the result is 13. With no rows at all the
                // result is 1.
                nummer.CommandText =
                    @"
IF @wunsch > 0 AND NOT EXISTS (
    SELECT 1 FROM dbo.Dokumente
    WHERE firma_id = @firma AND DokumentTyp = @typ AND Nr = @wunsch)
    SELECT @wunsch;
ELSE
    SELECT ISNULL(MAX(Nr), 0) + 1
    FROM dbo.Dokumente
    WHERE firma_id = @firma AND DokumentTyp = @typ
      AND (@obergrenze IS NULL OR Nr < @obergrenze);";
                nummer.Parameters.AddWithValue("@wunsch", wunschNr);
                nummer.Parameters.AddWithValue("@firma", firmaId);
                // A null type is sent as DBNull. Under the default ANSI_NULLS setting, DokumentTyp
                // = NULL matches nothing, so a positive wish is accepted and the fallback yields
                // 1.
                nummer.Parameters.AddWithValue("@typ", (object?)dokumentTyp ?? DBNull.Value);
                nummer.Parameters.AddWithValue("@obergrenze", (object?)obergrenze ?? DBNull.Value);
                return Convert.ToInt32(await nummer.ExecuteScalarAsync());
            }
        }

        /// <summary>
        /// Builds the payload fingerprint from the draft passed as storno, which both entry points
        /// use. Positions are mapped field by field; a null list counts as empty, and the fifth
        /// position argument is null. The kind is fixed to Vollstorno with direction
        /// MinusRichtigstellen, and BusinessPayloadHashRechner.Berechne turns the payload into the
        /// stored string.
        /// </summary>
        private static string BerechneHash(int firmaId, int originalId, Guid entwurfId, Dokument storno)
        {
            List<FinalisierungsPosition> positionen = (storno.Positionen ?? new List<DokumentPositionSnapshot>())
                .ConvertAll(p => new FinalisierungsPosition(
                    p.BezugsPositionId, p.Anzahl, p.EinzelpreisNetto, p.UmsatzsteuerProzent, null, p.Mengenverbrauch));
            var nutzlast = new FinalisierungsNutzlast(
                firmaId, originalId, entwurfId,
                Korrekturart.Vollstorno, null, KorrekturRichtung.MinusRichtigstellen,
                storno.Netto, storno.Ust, storno.Brutto, positionen);
            return BusinessPayloadHashRechner.Berechne(nutzlast);
        }

        /// <summary>Applock unter der Finalisierungsidentitaet des Originals nehmen.</summary>
        private static async Task<bool> NimmSperreAsync(
            SqlConnection con, SqlTransaction tx, int firmaId, int originalId)
        {
            using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"
DECLARE @r INT;
EXEC @r = sp_getapplock
    @Resource = @res, @LockMode = 'Exclusive',
    @LockOwner = 'Transaction', @LockTimeout = 5000;
SELECT @r;";
                // The resource is per firm and original, for example OO:KorrFin:3:77. With the
                // Transaction owner, the lock is held until commit or rollback, and the call waits
                // at most 5000 ms.
                cmd.Parameters.AddWithValue("@res",
                    string.Create(CultureInfo.InvariantCulture, $"OO:KorrFin:{firmaId}:{originalId}"));
                // Non-negative codes mean granted. Negative codes map to false, which both callers
                // answer with Sperrkonflikt.
                return Convert.ToInt32(await cmd.ExecuteScalarAsync()) >= 0;
            }
        }

        /// <summary>
        /// Reads the newest operation row (highest Id) for the firm whose given column equals wert.
        /// The callers pass only the column names FinalisierungsVorgangId and KorrekturEntwurfId. A
        /// column name cannot be a parameter, so it is bracket-quoted with ] doubled.
        /// </summary>
        private static async Task<GespeicherterFinalisierungsVorgang?> LadeVorgangAsync(
            SqlConnection con, SqlTransaction tx, int firmaId, string schluesselSpalte, Guid wert)
        {
            using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    $@"
SELECT TOP 1 FinalisierungsVorgangId, KorrekturEntwurfId, Status, BusinessPayloadHash, KorrekturDokumentId
FROM dbo.CorrectionFinalizationOperation
WHERE FirmaId = @firma AND [{schluesselSpalte?.Replace("]", "]]")}] = @wert
ORDER BY Id DESC;";
                cmd.Parameters.AddWithValue("@firma", firmaId);
                cmd.Parameters.AddWithValue("@wert", wert);
                using (var r = await cmd.ExecuteReaderAsync())
                {
                    if (!await r.ReadAsync()) return null;
                    Guid vorgangId = r.GetGuid(0);
                    Guid entwurfId = r.GetGuid(1);
                    // An unparseable status text is read as Started instead of failing the load.
                    FinalisierungsVorgangStatus status = Enum.TryParse<FinalisierungsVorgangStatus>(
                        r.GetString(2), out FinalisierungsVorgangStatus s) ? s : FinalisierungsVorgangStatus.Started;
                    string hash = r.GetString(3);
                    // KorrekturDokumentId stays null until SchreibeVorgangCompletedAsync has run
                    // for the row.
                    int? dokumentId = r.IsDBNull(4) ? (int?)null : r.GetInt32(4);
                    return new GespeicherterFinalisierungsVorgang(vorgangId, entwurfId, status, hash, dokumentId);
                }
            }
        }

        /// <summary>
        /// Sums all non-correction payments, including rows with a null Zahlungsart, and returns
        /// true only above 0.005. Rounding remainders below half a cent do not count as effective,
        /// and neither does a payment fully offset by a reversal, since 100 and -100 sum to 0.
        /// </summary>
        private static async Task<bool> HatWirksameZahlungAsync(
            SqlConnection con, SqlTransaction tx, int firmaId, int originalId)
        {
            using SqlCommand cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                @"
SELECT ISNULL(SUM(betrag), 0)
FROM dbo.eingangbuch_Zahlungseingaenge
WHERE firma_id = @firma AND dokument_id = @id
  AND (zahlungsart IS NULL OR zahlungsart <> @reko);";
            cmd.Parameters.AddWithValue("@firma", firmaId);
            cmd.Parameters.AddWithValue("@id", originalId);
            cmd.Parameters.AddWithValue("@reko", "Rechnungskorrektur");
            return Convert.ToDecimal(await cmd.ExecuteScalarAsync()) > 0.005m;
        }

        /// <summary>
        /// Vorgaengerkorrektur-Guard: liegt zum Original bereits ein Reko-Zahlungseingang
        /// oder ein Rechnungskorrektur-Link vor?
        /// </summary>
        private static async Task<bool> HatVorgaengerkorrekturAsync(
            SqlConnection con, SqlTransaction tx, int firmaId, int originalId)
        {
            using SqlCommand cmd = con.CreateCommand();
            cmd.Transaction = tx;
            // The link check looks in both directions, so the original counts whether it is the
            // source or the target of a RechnungToRechnungskorrektur link.
            cmd.CommandText =
                @"
SELECT CASE WHEN EXISTS (
    SELECT 1 FROM dbo.eingangbuch_Zahlungseingaenge
    WHERE firma_id = @firma AND dokument_id = @id AND zahlungsart = @reko)
OR EXISTS (
    SELECT 1 FROM dbo.dokument_links
    WHERE firma_id = @firma
      AND (from_dokument_id = @id OR to_dokument_id = @id)
      AND link_type = @linkTyp)
THEN 1 ELSE 0 END;";
            cmd.Parameters.AddWithValue("@firma", firmaId);
            cmd.Parameters.AddWithValue("@id", originalId);
            cmd.Parameters.AddWithValue("@reko", "Rechnungskorrektur");
            cmd.Parameters.AddWithValue("@linkTyp", "RechnungToRechnungskorrektur");
            return Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 1;
        }

        /// <summary>
        /// Returns 0 both when Brutto is NULL and when no row exists for this firm, because
        /// ExecuteScalar yields null for an empty result.
        /// </summary>
        private static async Task<decimal> LiesOriginalBruttoAsync(
            SqlConnection con, SqlTransaction tx, int firmaId, int originalId)
        {
            using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT ISNULL(Brutto, 0) FROM dbo.Dokumente WHERE ID = @id AND firma_id = @firma;";
                cmd.Parameters.AddWithValue("@id", originalId);
                cmd.Parameters.AddWithValue("@firma", firmaId);
                return Convert.ToDecimal(await cmd.ExecuteScalarAsync() ?? 0m);
            }
        }

        /// <summary>
        /// Returns the signed sum of earlier correction bookings on the original, or 0 when there
        /// are none. The caller passes it to RestbetragsGuard as the amount already booked.
        /// </summary>
        private static async Task<decimal> LiesKorrekturBuchungsSummeAsync(
            SqlConnection con, SqlTransaction tx, int firmaId, int originalId)
        {
            using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"
SELECT ISNULL(SUM(betrag), 0)
FROM dbo.eingangbuch_Zahlungseingaenge
WHERE firma_id = @firma AND dokument_id = @id AND zahlungsart = @reko;";
                cmd.Parameters.AddWithValue("@firma", firmaId);
                cmd.Parameters.AddWithValue("@id", originalId);
                cmd.Parameters.AddWithValue("@reko", "Rechnungskorrektur");
                return Convert.ToDecimal(await cmd.ExecuteScalarAsync());
            }
        }

        /// <summary>
        /// Has three states: null when the original row is missing for this firm, false for a NULL
        /// or false flag, and true when the original is cancelled.
        /// </summary>
        private static async Task<bool?> LiesOriginalStorniertAsync(
            SqlConnection con, SqlTransaction tx, int firmaId, int originalId)
        {
            using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT Storniert FROM dbo.Dokumente WHERE ID = @id AND firma_id = @firma;";
                cmd.Parameters.AddWithValue("@id", originalId);
                cmd.Parameters.AddWithValue("@firma", firmaId);
                object? v = await cmd.ExecuteScalarAsync();
                return v == null ? (bool?)null : v == DBNull.Value ? false : Convert.ToBoolean(v);
            }
        }

        /// <summary>
        /// Without a reusable row, a new Started row holds this call's operation id. With one, the
        /// row found by the old operation id is switched to the new id and hash, set to Started,
        /// and has LetzterFehler cleared. The hash version is fixed at 1.
        /// </summary>
        private static async Task SchreibeVorgangStartedAsync(
            SqlConnection con, SqlTransaction tx, int firmaId, FinalisierungsAnforderung anforderung,
            int originalId, Guid? wiederverwendeVorgangId)
        {
            using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = wiederverwendeVorgangId == null
                    ? @"
INSERT INTO dbo.CorrectionFinalizationOperation
    (FirmaId, FinalisierungsVorgangId, KorrekturEntwurfId, OriginalDokumentId,
     BusinessPayloadHash, BusinessPayloadHashVersion, Status)
VALUES (@firma, @vorgang, @entwurf, @original, @hash, @hashVersion, 'Started');"
                    : @"
UPDATE dbo.CorrectionFinalizationOperation
SET FinalisierungsVorgangId = @vorgang, BusinessPayloadHash = @hash,
    BusinessPayloadHashVersion = @hashVersion, Status = 'Started',
    LetzterFehler = NULL
WHERE FirmaId = @firma AND FinalisierungsVorgangId = @alterVorgang;";
                cmd.Parameters.AddWithValue("@firma", firmaId);
                cmd.Parameters.AddWithValue("@vorgang", anforderung.FinalisierungsVorgangId);
                cmd.Parameters.AddWithValue("@entwurf", anforderung.KorrekturEntwurfId);
                cmd.Parameters.AddWithValue("@original", originalId);
                cmd.Parameters.AddWithValue("@hash", anforderung.BusinessPayloadHash);
                cmd.Parameters.AddWithValue("@hashVersion", 1);
                if (wiederverwendeVorgangId != null)
                    cmd.Parameters.AddWithValue("@alterVorgang", wiederverwendeVorgangId.Value);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Tags the inserted document with the draft id. The firm filter means an ID from another
        /// firm updates nothing.
        /// </summary>
        private static async Task SetzeEntwurfIdAsync(
            SqlConnection con, SqlTransaction tx, int firmaId, int dokumentId, Guid entwurfId)
        {
            using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE dbo.Dokumente SET KorrekturEntwurfId = @entwurf WHERE ID = @id AND firma_id = @firma;";
                cmd.Parameters.AddWithValue("@entwurf", entwurfId);
                cmd.Parameters.AddWithValue("@id", dokumentId);
                cmd.Parameters.AddWithValue("@firma", firmaId);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// A null status is written as DBNull. Aenderungsdatum uses the server's local SYSDATETIME,
        /// while the operation row uses SYSUTCDATETIME.
        /// </summary>
        private static async Task SetzeOriginalStorniertAsync(
            SqlConnection con, SqlTransaction tx, int firmaId, int originalId, string neuerStatus)
        {
            using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"
UPDATE dbo.Dokumente
SET Storniert = 1, DokumentStatus = @status, Aenderungsdatum = SYSDATETIME()
WHERE ID = @id AND firma_id = @firma;";
                cmd.Parameters.AddWithValue("@status", (object?)neuerStatus ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@id", originalId);
                cmd.Parameters.AddWithValue("@firma", firmaId);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// The payload is hand-built JSON such as
        /// {"korrekturDokumentId":812,"originalDokumentId":77,"entwurfId":"..."}, with the draft id
        /// in hyphenated D format. The doubled braces in the interpolated string produce literal
        /// braces. AggregateId is the new document's ID as text.
        /// </summary>
        private static async Task SchreibeOutboxAsync(
            SqlConnection con, SqlTransaction tx, int firmaId, int stornoId, int originalId, Guid entwurfId)
        {
            using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"
INSERT INTO dbo.OutboxMessage (FirmaId, [Type], AggregateId, Payload)
VALUES (@firma, 'CorrectionFinalized', @aggregat, @payload);";
                cmd.Parameters.AddWithValue("@firma", firmaId);
                cmd.Parameters.AddWithValue("@aggregat", stornoId.ToString(CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("@payload", string.Create(CultureInfo.InvariantCulture,
                    $"{{\"korrekturDokumentId\":{stornoId},\"originalDokumentId\":{originalId},\"entwurfId\":\"{entwurfId:D}\"}}"));
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Updates every row of the firm with this draft id, including the Started row written
        /// earlier in the same transaction. It stores the new document ID that later replays
        /// return.
        /// </summary>
        private static async Task SchreibeVorgangCompletedAsync(
            SqlConnection con, SqlTransaction tx, int firmaId, Guid entwurfId, int stornoId)
        {
            using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"
UPDATE dbo.CorrectionFinalizationOperation
SET Status = 'Completed', KorrekturDokumentId = @storno, AbgeschlossenAm = SYSUTCDATETIME()
WHERE FirmaId = @firma AND KorrekturEntwurfId = @entwurf;";
                cmd.Parameters.AddWithValue("@storno", stornoId);
                cmd.Parameters.AddWithValue("@firma", firmaId);
                cmd.Parameters.AddWithValue("@entwurf", entwurfId);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Runs outside any transaction on a fresh connection, so the log row persists after the
        /// finalization has rolled back. Fehlercode is the exception's type name, for example
        /// SqlException. Any failure while logging is swallowed, so the caller sees the original
        /// exception.
        /// </summary>
        private static async Task ProtokolliereFehlerAsync(
            SqlDokumenteRepository dokumente, int firmaId,
            FinalisierungsAnforderung anforderung, int originalId, Exception ex)
        {
            try
            {
                using (SqlConnection con = dokumente.ErzeugeVerbindung())
                {
                    await con.OpenAsync();
                    using (SqlCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText =
                            @"
INSERT INTO dbo.CorrectionFinalizationFailureLog
    (FirmaId, FinalisierungsVorgangId, KorrekturEntwurfId, OriginalDokumentId,
     BusinessPayloadHash, Fehlercode, Fehlermeldung)
VALUES (@firma, @vorgang, @entwurf, @original, @hash, @code, @meldung);";
                        cmd.Parameters.AddWithValue("@firma", firmaId);
                        cmd.Parameters.AddWithValue("@vorgang", anforderung.FinalisierungsVorgangId);
                        cmd.Parameters.AddWithValue("@entwurf", anforderung.KorrekturEntwurfId);
                        cmd.Parameters.AddWithValue("@original", originalId);
                        cmd.Parameters.AddWithValue("@hash", anforderung.BusinessPayloadHash);
                        cmd.Parameters.AddWithValue("@code", ex.GetType().Name);
                        cmd.Parameters.AddWithValue("@meldung", ex.Message);
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
            catch { /* Fehlerprotokoll ist Zusatzinformation. */ }
        }
    }
}
