using BribeRio.SharedModels;
using BribeRio.SharedModels.Abrechnung;
using BribeRio.SharedModels.Helper;
using BribeRio.SharedModels.Services;
using BribeRio.SharedModels.Tax;
using BribeRio.Database.SqlRepository;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    /// <summary>
    /// Findet EU-Umsätze, die laut gespeicherter Steuerentscheidung in den OSS gehören, im OSS-Verzeichnis aber fehlen.
    ///
    /// Unlesbare Steuerentscheidungen und nicht prüfbare Teilrechnungen werden als offene Fälle am Beleg gemeldet;
    /// ohne Verbindung zu Belegen oder Verzeichnis wird nie Vollständigkeit behauptet.
    /// </summary>
    public static class OssLueckenDienst
    {
        /// <param name="dokumente">Quelle der Belege. Ohne Belegsuche ist die Vollständigkeit
        /// des Verzeichnisses nicht prüfbar – das wird gemeldet, nicht still bejaht.</param>
        /// <param name="ledger">OSS-Verzeichnis. Darf <see langword="null"/> sein, wenn ein vorhandenes
        /// <paramref name="verzeichnis"/> geprüft wird (Testhilfe); Nachbarquartale und Teilrechnungsprüfung fallen dann weg.</param>
        public static async Task<OssLueckenErgebnis> SucheAsync(
            IDokumenteRepository dokumente, IOssLedgerRepository ledger, OssQuartal quartal,
            IReadOnlyList<OssTransaction> verzeichnis = null, CancellationToken ct = default,
            IOssTeilrechnungsQuelle teilrechnungen = null)
        {
            // Without a document source, completeness is reported as unchecked, never affirmed.
            if (dokumente == null)
                return OssLueckenErgebnis.NichtGeprueft("keine Verbindung zu den Belegen");
            if (ledger == null && verzeichnis == null)
                return OssLueckenErgebnis.NichtGeprueft("keine Verbindung zum OSS-Verzeichnis");

            try
            {

            // ---- 1) Das Verzeichnis, gegen das geprüft wird: das des Quartals samt Nachbarquartalen. --
            var erfasst = new HashSet<string>(System.StringComparer.Ordinal);
            // A passed-in register replaces the repository read for this quarter.
            var imQuartal = verzeichnis ?? await ledger.GetTransaktionenAsync(quartal.Jahr, quartal.Quartal).ConfigureAwait(false);
            Merke(erfasst, imQuartal);
            // Neighbouring quarters are read only from the register repository. A document
            // recorded there under the same type and number counts as captured, so a shifted tax
            // point does not show up as a gap.
            if (ledger != null)
                foreach (var nachbar in new[] { quartal.Vorheriges, quartal.Naechstes })
                {
                    ct.ThrowIfCancellationRequested();
                    Merke(erfasst, await ledger.GetTransaktionenAsync(nachbar.Jahr, nachbar.Quartal).ConfigureAwait(false));
                }

            // ---- 2) Die Belege, samt Nachbarquartalen: der Stichtag kann vom Belegdatum abweichen. ---
            var zeitraum = await dokumente.GetDokumenteByDatumRangeAsync(quartal.Vorheriges.Beginn, quartal.Naechstes.Ende.Date.AddDays(1)).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // Documents come from the start of the previous quarter to the day after the next
            // quarter ends. Only those whose tax point falls in this quarter are kept, because the
            // tax point can lie in a different quarter than the document date.
            var liste = (zeitraum ?? new List<Dokument>()).Where(d => d != null && quartal.Enthaelt(Stichtag(d))).ToList();

            var belegeNachId = new Dictionary<int, Dokument>();
            // This map is filled before the drafts and ineffective reductions are removed below,
            // so those documents can still be found as originals of a reduction, and they are
            // still returned in the result.
            foreach (var d in liste) belegeNachId[d.ID] = d;


            // ---- 2b) Meldeweg und Typ des Originals je wirksamer Minderung ins EU-Ausland. -----------------
            var bezugMeldeweg = new Dictionary<int, string>();
            var bezugTyp = new Dictionary<int, string>();
            var originale = new Dictionary<int, Dokument>();
            // Reductions without effect and drafts are dropped before building check items. The
            // map above still holds them.
            liste.RemoveAll(x => OssBelegPositionen.IstMindernd(x.DokumentTyp) && OssMinderungsBeleg.Aus(x).OhneWirkung);
            liste.RemoveAll(x => BelegentwurfRegel.Ist(x));

            // Only reductions that are not cancelled, not ineffective drafts and go to another EU
            // country need their original's route.
            foreach (var d in liste.Where(d => OssBelegPositionen.IstMindernd(d.DokumentTyp) && !d.Storniert
                && !OssMinderungsBeleg.IstUnwirksamerEntwurf(d.DokumentTyp, d.DokumentStatus)
                && OssImportLuecke.IstEuAusland(LieferlandIso2(d))))
            {
                ct.ThrowIfCancellationRequested();
                string meldeweg = null, typ = null;
                try
                {
                    var original = await LadeOriginalAsync(dokumente, d, belegeNachId, originale).ConfigureAwait(false);
                    meldeweg = Meldeweg(original?.SteuerentscheidungSnapshotJson).Meldeweg;
                    typ = original?.DokumentTyp;
                }
                catch (System.OperationCanceledException) { throw; }
                catch (System.Exception) { meldeweg = null; }
                bezugMeldeweg[d.ID] = meldeweg;
                bezugTyp[d.ID] = typ;
            }

            // ---- 3) Prüflinge bilden und den Import-Dienst entscheiden lassen. --------------------------
            //      Ungelesene Snapshots werden gesondert gesammelt, nicht mit "kein Umsatz" gleichgesetzt.
            var unlesbar = new List<Dokument>();
            var pruefling = new List<OssBelegPruefling>();
            foreach (var d in liste)
            {
                // An empty snapshot counts as read with no route. Only a non-empty snapshot that
                // fails to parse goes to the unreadable list.
                var (meldeweg, lesbar) = Meldeweg(d.SteuerentscheidungSnapshotJson);
                if (!lesbar) unlesbar.Add(d);

                pruefling.Add(new OssBelegPruefling
                {
                    DokumentId = d.ID,
                    BelegTyp = d.DokumentTyp ?? string.Empty,
                    Nr = d.Nr,
                    Datum = d.Datum,
                    Lieferland = LieferlandIso2(d),
                    Brutto = d.Brutto,
                    Herkunft = d.AngelegtVon,
                    HatSteuerentscheidung = !string.IsNullOrWhiteSpace(d.SteuerentscheidungSnapshotJson),
                    HatBerechnung = d.CalculationSnapshot != null,
                    // Unlesbar ist kein Meldeweg; Nachweis braucht den lesbaren Snapshot. Kein Snapshot bleibt null.
                    SnapshotMeldeweg = !lesbar ? null : meldeweg,
                    BezugMeldeweg = bezugMeldeweg.TryGetValue(d.ID, out var bezugWeg) ? bezugWeg : null,
                    BezugBelegTyp = bezugTyp.TryGetValue(d.ID, out var bezugBeleg) ? bezugBeleg : null,
                    Status = d.DokumentStatus,
                    Storniert = d.Storniert,
                });
            }

            // The import check decides first. Unreadable documents are added afterwards, skipping
            // any document it already reported.
            var fehlend = OssImportLuecke.Finde(pruefling, erfasst).ToList();
            // Unlesbare Steuerentscheidungen werden als offene Fälle ausgewiesen, nicht als erfasst bejaht.
            fehlend.AddRange(Unlesbare(unlesbar, erfasst, fehlend));

            // ---- 3d) Teilrechnungen: Abschlaege und Schlussrechnung. --------------------------------------
            //      Eine Anzahlung zaehlt im Quartal ihrer Vereinnahmung, die Schlussrechnung nur mit dem Rest.
            var erfasstMitPosition = new HashSet<string>(System.StringComparer.Ordinal);
            // This key adds the position to type and number, and the position of a down-payment
            // row is the payment Id (see 280). It holds only this quarter's entries, not the
            // neighbouring ones.
            foreach (var t in imQuartal ?? System.Array.Empty<OssTransaction>()) if (t != null) erfasstMitPosition.Add((t.BelegTyp ?? string.Empty).Trim() + "|" + t.BelegNummer + "|" + t.PositionNr);
            fehlend.AddRange(await TeilrechnungenAsync(teilrechnungen, ledger, quartal, liste, belegeNachId, erfasst, erfasstMitPosition, fehlend, ct).ConfigureAwait(false));

            return new OssLueckenErgebnis
            {
                Vollstaendigkeit = OssVollstaendigkeit.Vollstaendig(fehlend),
                BelegeNachId = belegeNachId,
            };
            }
            catch (System.OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (System.Exception ex) { return OssLueckenErgebnis.NichtGeprueft("Belegsuche gescheitert: " + ex.Message); }
        }

        /// <summary>Rechnungs- oder Leistungsdatum – denselben Stichtag bekommt die Meldepositionsbildung als Standard.</summary>
        public static System.DateTime Stichtag(Dokument d)
        {
            // Reductions and documents without a snapshot use the document date as stored, time
            // included. Others use the snapshot's tax point date.
            if (OssBelegPositionen.IstMindernd(d.DokumentTyp) || string.IsNullOrWhiteSpace(d.SteuerentscheidungSnapshotJson))
                return d.Datum;
            try
            {
                // An unreadable snapshot falls back to the document date. The document still lands
                // in a quarter, so it can be reported as unreadable and not dropped.
                return TaxDecisionSnapshotMapper.Deserialize(d.SteuerentscheidungSnapshotJson)?.TaxPointDate?.Date ?? d.Datum.Date;
            }
            catch { return d.Datum.Date; }
        }

        /// <summary>Geprüfte Belege mit unlesbarem Steuersnapshot, soweit noch kein Fund sie bereits meldet.</summary>
        private static IEnumerable<OssFehlenderBeleg> Unlesbare(
            IEnumerable<Dokument> unlesbar, IReadOnlySet<string> erfasst, IReadOnlyList<OssFehlenderBeleg> schonGefunden)
        {
            foreach (var d in unlesbar)
            {
                var typ = (d.DokumentTyp ?? string.Empty).Trim();
                var land = LieferlandIso2(d);
                if (!OssImportLuecke.IstEuAusland(land) || d.Storniert) continue;
                // Only tax-effective documents or partial invoices are considered.
                if (!OssBelegPositionen.IstSteuerwirksam(typ) && !OssTeilrechnungErfassung.IstTeilrechnung(typ)) continue;
                // Minderungsbelege und unwirksame Entwürfe werden hier nicht gemeldet.
                if (OssBelegPositionen.IstMindernd(typ) || OssMinderungsBeleg.IstUnwirksamerEntwurf(typ, d.DokumentStatus))
                    continue;
                // Same type-and-number key as Merke builds, with the type trimmed.
                if (erfasst.Contains(typ + "|" + d.Nr)) continue;
                // A document already reported by the import check is not reported twice.
                if (schonGefunden.Any(f => f.DokumentId == d.ID)) continue;

                yield return new OssFehlenderBeleg
                {
                    DokumentId = d.ID, BelegTyp = typ, Nr = d.Nr, Datum = d.Datum, Lieferland = land, Brutto = d.Brutto,
                    Herkunft = d.AngelegtVon, Code = "OSS_IMPORT_DECISION_UNREADABLE",
                    Grund = typ + " " + d.Nr + " nach " + land + ": die gespeicherte Steuerentscheidung laesst sich nicht lesen. "
                        + "Ob der Umsatz in den OSS gehoert, ist deshalb offen -- bitte den Beleg pruefen."
                };
            }
        }

        // ---- Teilrechnungen (Abschlag / Schlussrechnung) ------------------------------------------------
        //
        // Der Anzahlungsdienst bildet die Meldung und erkennt seine eigenen Hindernisse; hier kommt nur die
        // Prüfung hinzu, ob die eigenen Zeilen bereits im veröffentlichten Verzeichnis stehen.
        private static async Task<System.Collections.Generic.List<OssFehlenderBeleg>> TeilrechnungenAsync(
            IOssTeilrechnungsQuelle quelle, IOssLedgerRepository ledger, OssQuartal quartal,
            System.Collections.Generic.IReadOnlyList<Dokument> liste, System.Collections.Generic.Dictionary<int, Dokument> belegeNachId,
            System.Collections.Generic.IReadOnlySet<string> erfasst, System.Collections.Generic.IReadOnlySet<string> erfasstMitPosition,
            System.Collections.Generic.IReadOnlyList<OssFehlenderBeleg> schonGefunden, System.Threading.CancellationToken ct)
        {
            var funde = new System.Collections.Generic.List<OssFehlenderBeleg>();
            // Deduplication goes by document and code, across earlier findings and this list.
            bool schonGemeldet(int dokumentId, string code) => schonGefunden.Concat(funde).Any(f => f.DokumentId == dokumentId && f.Code == code);

            // Ohne Anschluss an Teilrechnungsquelle oder Verzeichnis sind Zahlungseingänge und Vorgang nicht
            // lesbar. Teilrechnungen bleiben dann aber nicht stumm: ob zu ihnen Zahlungen eingingen und ob sie
            // im Verzeichnis stehen, ist unbekannt – das gehört gemeldet, nicht verschwiegen.
            if (quelle == null || ledger == null)
            {
                // Only partial invoices with a readable OSS route are reported here. Unreadable
                // ones are already covered by Unlesbare.
                foreach (var d in liste.Where(x => OssTeilrechnungErfassung.IstTeilrechnung(x.DokumentTyp) && !x.Storniert && OssImportLuecke.IstEuAusland(LieferlandIso2(x))
                    && IstOssUnion(x)))
                    funde.Add(TeilFund(d, d.Datum, d.Brutto, "OSS_PARTIAL_INVOICE_NOT_CONNECTED",
                        d.DokumentTyp + " " + d.Nr + " nach " + LieferlandIso2(d) + ": Zahlungseingaenge und Vorgang waren nicht lesbar -- "
                        + "ob Anzahlungen oder der Rest im OSS-Verzeichnis fehlen, ist ungeprueft."));
                // Without a source or register, the payment split is skipped entirely.
                return funde;
            }

            // The upper bound is the day after the quarter's last day, so payments on that last
            // day are included.
            var zeitraum = await quelle.AbschlagsZahlungenImZeitraumAsync(
                quartal.Beginn.Date, quartal.Ende.Date.AddDays(1), ct).ConfigureAwait(false);

            // ---------------- Abschlagsrechnungen: Anzahlung im Quartal der Vereinnahmung ------------------
            foreach (var gruppe in zeitraum.Where(z => z?.DokumentId is int).GroupBy(z => z.DokumentId.Value))
            {
                ct.ThrowIfCancellationRequested();
                // A payment group only counts if at least one payment counts as received. This
                // also makes First() at 222 safe.
                if (!gruppe.Any(OssTeilrechnungErfassung.ZaehltAlsVereinnahmung)) continue;

                var id = gruppe.Key;
                // Down payments outside the document range are fetched and cached here, so they
                // also appear in the result's document map.
                if (!belegeNachId.TryGetValue(id, out var abschlag))
                {
                    abschlag = await quelle.BelegAsync(id, ct).ConfigureAwait(false);
                    if (abschlag == null) continue;
                    belegeNachId[id] = abschlag;
                }
                if (!OssTeilrechnungErfassung.IstAbschlag(abschlag.DokumentTyp)) continue;
                var land = LieferlandIso2(abschlag);
                if (!OssImportLuecke.IstEuAusland(land)) continue;
                var kennung = "Abschlagsrechnung" + " " + abschlag.Nr;
                // The finding carries the date and amount of the earliest receipt, not the
                // document's.
                var erste = gruppe.Where(OssTeilrechnungErfassung.ZaehltAlsVereinnahmung).OrderBy(z => z.Zahlungsdatum).First();

                // Nur eine lesbare OSS-Entscheidung des Abschlags führt zur Aufteilung der Zahlungen.
                var (meldeweg, lesbar) = Meldeweg(abschlag.SteuerentscheidungSnapshotJson);
                // Unreadable is tested before empty. Meldeweg reports an empty snapshot as read
                // with no route, so without the check at 234 such a down payment would fall into
                // the non-OSS branch and be skipped silently.
                if (!lesbar)
                {
                    if (!schonGemeldet(id, "OSS_IMPORT_DECISION_UNREADABLE"))
                        funde.Add(TeilFund(abschlag, erste.Zahlungsdatum, erste.Betrag, "OSS_IMPORT_DECISION_UNREADABLE",
                            kennung + " nach " + land + ": die gespeicherte Steuerentscheidung laesst sich nicht lesen -- "
                            + "ob die Zahlungen dieses Quartals als OSS-Anzahlung zu melden sind, ist offen."));
                    continue;
                }
                if (string.IsNullOrWhiteSpace(abschlag.SteuerentscheidungSnapshotJson))
                {
                    if (!schonGemeldet(id, "OSS_PARTIAL_INVOICE_NOT_CONNECTED"))
                        funde.Add(TeilFund(abschlag, erste.Zahlungsdatum, erste.Betrag, "OSS_PARTIAL_INVOICE_NOT_CONNECTED",
                            kennung + " nach " + land + " traegt keine Steuerentscheidung (vor dem Anschluss an den OSS erstellt), "
                            + "hat aber Zahlungen in diesem Quartal. Bitte pruefen, ob sie als Anzahlung zu melden sind."));
                    continue;
                }
                if (!string.Equals(meldeweg, nameof(ReportingRoute.OssUnion), System.StringComparison.OrdinalIgnoreCase))
                {   // Ein von Hand bestätigter Steuerfall wird gemeldet; andere Meldewege gehören nicht in den OSS.
                    // Only ManualReview is reported. Every other non-OSS route is skipped without
                    // a finding.
                    if (string.Equals(meldeweg, nameof(ReportingRoute.ManualReview), System.StringComparison.OrdinalIgnoreCase)
                        && !schonGemeldet(id, "OSS_MANUAL_REVIEW_NOT_CAPTURED"))
                        funde.Add(TeilFund(abschlag, erste.Zahlungsdatum, erste.Betrag, "OSS_MANUAL_REVIEW_NOT_CAPTURED",
                            kennung + " nach " + land + ": der Steuerfall wurde von Hand bestaetigt. Ob die Zahlungen dieses Quartals als OSS-Anzahlung zu melden sind, ist dabei nicht "
                            + "festgehalten worden -- bitte pruefen."));
                    continue;
                }

                // Der Vorgang des Abschlags, zuerst: die Schlussrechnung schneidet die Anzahlung an ihrem Taxpoint ab.
                var vorgang = await quelle.VorgangAsync(abschlag, ct).ConfigureAwait(false);
                var grenze = (System.DateTime?)null;
                if (vorgang.Schluss != null)
                {
                    // With no register entries, this call is used only for the position number,
                    // the decision and the blocking state of the final invoice.
                    var vorab = OssTeilrechnungErfassung.BerechneRest(vorgang.Schluss, System.Array.Empty<OssTransaction>());
                    // Steht die Schlussrechnung bereits im Verzeichnis, ist der Abschlag mit ihr erledigt.
                    if (!vorab.Blockiert && !vorab.NichtOss && await ledger.GetTransaktionAsync("Schlussrechnung", vorgang.Schluss.Nr.ToString(System.Globalization.CultureInfo.InvariantCulture), vorab.PositionNr).ConfigureAwait(false) != null)
                        continue;
                    grenze = (vorab.Entscheidung?.TaxPointDate ?? vorgang.Schluss.Datum).Date;
                }
                // The full payment history is taken from the source. Only when the source has no
                // entry for this id are the quarter's payments used.
                var zahlungen = (await quelle.ZahlungenAsync(new[] { id }, ct).ConfigureAwait(false)).TryGetValue(id, out var je) ? je : gruppe.ToList();
                var aufteilung = OssTeilrechnungErfassung.TeileAuf(abschlag, zahlungen, grenze);
                if (aufteilung.Blockiert)
                {
                    // Gemeldet nur, wenn vor der Schlussrechnung Zahlungen eingingen.
                    if (gruppe.Any(z => OssTeilrechnungErfassung.ZaehltAlsVereinnahmung(z) && (grenze == null || z.Zahlungsdatum.Date < grenze))
                        && !schonGemeldet(id, "OSS_PARTIAL_INVOICE_NOT_CONNECTED"))
                        funde.Add(TeilFund(abschlag, erste.Zahlungsdatum, erste.Betrag, "OSS_PARTIAL_INVOICE_NOT_CONNECTED",
                            aufteilung.Befunde[0].Meldung + " Ob die Zahlungen dieses Quartals zu melden sind, entscheidet ein Mensch."));
                    continue;
                }

                // Die Zeilen des Quartals, die das Verzeichnis noch nicht kennt.
                var nummer = abschlag.Nr.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Zero rows are skipped. Only payments received inside this quarter are checked
                // here.
                foreach (var zeile in aufteilung.Zeilen.Where(z => (z.Netto != 0m || z.Ust != 0m)
                    && quartal.Enthaelt(z.Zahlung.Zahlungsdatum.Date)))
                {
                    if (erfasstMitPosition.Contains("Abschlagsrechnung" + "|" + nummer + "|" + zeile.Zahlung.Id)) continue;
                    var z = zeile.Zahlung;
                    funde.Add(TeilFund(abschlag, z.Zahlungsdatum, z.Betrag,
                        zeile.IstRueckgewaehr ? "OSS_DOWN_PAYMENT_REFUND_MISSING" : "OSS_DOWN_PAYMENT_MISSING",
                        zeile.IstRueckgewaehr
                            ? kennung + " nach " + land + ": " + z.Zahlungsart + " vom " + z.Zahlungsdatum.ToString("dd.MM.yyyy")
                              + " (" + System.Math.Abs(z.Betrag).ToString("0.00") + ") "
                              + "mindert eine OSS-Anzahlung, steht aber nicht im OSS-Verzeichnis – die Meldung wäre zu hoch. Die Erfassung lässt sich nachholen."
                            : kennung + " nach " + land + ": die Anzahlung vom " + z.Zahlungsdatum.ToString("dd.MM.yyyy") + " ("
                              + z.Betrag.ToString("0.00") + ") ist im "
                              + "Quartal ihrer Vereinnahmung zu melden, steht aber nicht im OSS-Verzeichnis – die Meldung wäre zu niedrig. Die Erfassung lässt sich nachholen; "
                              + "schon erfasste Zahlungen werden nicht doppelt angelegt."));
                }
            }

            // ---------------- Schlussrechnungen: nur der Rest, die angerechneten Anzahlungen nur im Verlauf ------
            foreach (var schluss in liste.Where(x => OssTeilrechnungErfassung.IstSchluss(x.DokumentTyp) && AbrechnungsRechner.IstWirksam(x)
                && OssImportLuecke.IstEuAusland(LieferlandIso2(x)) && IstOssUnion(x)))
            {
                ct.ThrowIfCancellationRequested();
                // Any register entry with this type and number, in this or a neighbouring quarter,
                // counts as captured.
                if (erfasst.Contains("Schlussrechnung" + "|" + schluss.Nr)) continue;
                var kennung = LieferlandIso2(schluss);
                var land = "Schlussrechnung" + " " + schluss.Nr;

                var voll = OssTeilrechnungErfassung.BerechneRest(schluss, System.Array.Empty<OssTransaction>());
                if (voll.Blockiert)
                {
                    funde.Add(TeilFund(schluss, schluss.Datum, schluss.Brutto, "OSS_PARTIAL_INVOICE_NOT_CONNECTED",
                        voll.Befunde[0].Meldung + " Ob und welcher Rest zu melden ist, entscheidet ein Mensch."));
                    continue;
                }

                // Anzahlungen zählen nur, wenn sie vor dem Steuerzeitpunkt der Schlussrechnung vereinnahmt wurden.
                var grenze = (voll.Entscheidung?.TaxPointDate ?? schluss.Datum).Date;
                var vorgang = await quelle.VorgangAsync(schluss, ct).ConfigureAwait(false);
                var zahlungenJe = await quelle.ZahlungenAsync(vorgang.Abschlaege.Select(a => a.ID).ToList(), ct).ConfigureAwait(false);

                var eintraege = new List<OssTransaction>();
                string hindernis = null;
                foreach (var abschlag in vorgang.Abschlaege)
                {
                    var zahlungen = zahlungenJe.TryGetValue(abschlag.ID, out var je) ? je : new List<ZahlungseingangModel>();
                    // A down payment with no receipt before the tax point does not reduce the
                    // remainder and is not checked.
                    if (!zahlungen.Any(z => OssTeilrechnungErfassung.ZaehltAlsVereinnahmung(z) && z.Zahlungsdatum.Date < grenze)) continue;
                    var aufteilung = OssTeilrechnungErfassung.TeileAuf(abschlag, zahlungen, grenze);
                    // The first obstacle stops the loop and is reported for the whole final
                    // invoice.
                    if (aufteilung.Blockiert) { hindernis = aufteilung.Befunde[0].Meldung; break; }
                    if (aufteilung.NichtOss) { hindernis = "Abschlagsrechnung" + " " + abschlag.Nr + " ist laut Steuerentscheidung kein OSS-Umsatz, die Schlussrechnung schon."; break; }
                    var nummer = abschlag.Nr.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    foreach (var zeile in aufteilung.Zeilen.Where(z => z.Netto != 0m || z.Ust != 0m))
                    {
                        // An existing register row is used where there is one. Otherwise a row is
                        // built from the split, so the remainder always deducts down payments
                        // received before the tax point, whether or not they are recorded yet.
                        var bereits = await ledger.GetTransaktionAsync("Abschlagsrechnung", nummer, zeile.Zahlung.Id).ConfigureAwait(false)
                                      ?? new OssTransaction
                                    {
                                        BelegTyp = "Abschlagsrechnung", BelegNummer = nummer,
                                        PositionNr = zeile.Zahlung.Id, TransaktionsDatum = zeile.Zahlung.Zahlungsdatum,
                                        Verbrauchsland = aufteilung.Verbrauchsland ?? string.Empty, VatSatz = aufteilung.Satz,
                                        OriginalNetto = zeile.Netto, OriginalUst = zeile.Ust,
                                    };
                        eintraege.Add(bereits);
                    }
                }
                // The remainder is computed only without an obstacle. The short-circuit in the
                // next condition keeps the null remainder from being read.
                var rest = hindernis == null ? OssTeilrechnungErfassung.BerechneRest(schluss, eintraege) : null;
                if (hindernis != null || rest.Blockiert)
                    funde.Add(TeilFund(schluss, schluss.Datum, schluss.Brutto, "OSS_PARTIAL_INVOICE_NOT_CONNECTED",
                        land + " nach " + kennung + ": " + (hindernis ?? rest.Befunde[0].Meldung) + " Ob und welcher Rest zu melden ist, "
                        + "entscheidet ein Mensch."));
                else if (rest.Netto != 0m || rest.Ust != 0m)
                    funde.Add(TeilFund(schluss, schluss.Datum, rest.Netto + rest.Ust, "OSS_LEDGER_MISSING",
                        land + " nach " + kennung + " ist laut Steuerentscheidung ein OSS-Umsatz; ihr Rest nach den Anzahlungen "
                        + "(" + (rest.Netto + rest.Ust).ToString("0.00") + ") steht nicht im OSS-Verzeichnis – die Meldung wäre zu niedrig. Die "
                        + "Erfassung lässt sich nachholen; fehlende Anzahlungen werden dabei zuerst erfasst."));
            }

            return funde;
        }

        /// <summary>
        /// Date and amount come from the caller, for example a payment date and amount instead of
        /// the document's.
        /// </summary>
        private static OssFehlenderBeleg TeilFund(Dokument d, System.DateTime datum, decimal brutto, string code, string grund) => new OssFehlenderBeleg
        {
            DokumentId = d.ID, BelegTyp = (d.DokumentTyp ?? string.Empty).Trim(), Nr = d.Nr, Datum = datum,
            Lieferland = LieferlandIso2(d), Brutto = brutto, Herkunft = d.AngelegtVon, Grund = grund, Code = code,
        };

        private static void Merke(System.Collections.Generic.HashSet<string> erfasst, System.Collections.Generic.IEnumerable<OssTransaction> eintraege)
        {
            // A null list or null entries add nothing.
            foreach (var eintrag in eintraege ?? System.Linq.Enumerable.Empty<OssTransaction>())
            {
                if (eintrag == null)
                    continue;

                // The key is trimmed type plus number, with no position. A null type becomes
                // empty.
                erfasst.Add((eintrag.BelegTyp ?? string.Empty).Trim() + "|" + eintrag.BelegNummer);
            }
        }

        /// <summary>Zuerst im Zeitraum, sonst nachladen: der Datumsbereich bezieht die Originale oft nicht ein.</summary>
        public static async Task<Dokument> LadeOriginalAsync(
            IDokumenteRepository repo, Dokument beleg, IReadOnlyDictionary<int, Dokument> imZeitraum, Dictionary<int, Dokument> geladen)
        {
            var (originalId, originalNr) = OssMinderungsBeleg.Bezug(beleg);
            if (originalId is int id)
            {
                if (!imZeitraum.TryGetValue(id, out var original) && !geladen.TryGetValue(id, out original))
                {
                    original = await repo.GetDokumentByIdAsync(id).ConfigureAwait(false);
                    // A null result is cached too, so a missing id is not fetched again.
                    geladen[id] = original;
                }
                // An original found by id is used only if its number matches the referenced
                // number, when one is given. Otherwise the number lookup below is used.
                if (original != null && (originalNr == null || original.Nr == originalNr.Value)) return original;
            }
            // With no usable id and no number, there is no original.
            return originalNr is int nr ? await repo.GetRechnungByNrAsync(nr).ConfigureAwait(false) : null;
        }

        /// <summary>Normalisiert auf zwei Buchstaben; ein ungültiges Wort gilt als nicht vorhanden.</summary>
        public static string LieferlandIso2(Dokument d)
        {
            // A two-letter code is trimmed and upper-cased, for example " at " becomes "AT". Any
            // other length falls back to the country-name lookup.
            if (!string.IsNullOrWhiteSpace(d.LieferLandIso2) && d.LieferLandIso2.Trim().Length == 2)
                return d.LieferLandIso2.Trim().ToUpperInvariant();
            // Null when neither field yields a code. Callers then treat the country as not
            // EU-foreign.
            return !string.IsNullOrWhiteSpace(d.LieferLand) && CountryLookup.TryGetCode(d.LieferLand, out var iso) && !string.IsNullOrWhiteSpace(iso)
                ? iso.ToUpperInvariant()
                : null;
        }

        /// <summary>Meldeweg aus dem Steuersnapshot. Ohne Snapshot gibt es keinen Meldeweg, <c>Gelesen</c> bleibt aber
        /// <see langword="true"/>; ein Snapshot, der sich nicht lesen lässt, liefert <c>Gelesen</c> = <see langword="false"/>.</summary>
        public static (string Meldeweg, bool Gelesen) Meldeweg(string snapshotJson)
        {
            if (string.IsNullOrWhiteSpace(snapshotJson)) return (null, true);
            try
            {
                var s = TaxDecisionSnapshotMapper.Deserialize(snapshotJson);
                // A snapshot that parses to null counts as unreadable, like a parse error.
                return s != null ? (s.ReportingRoute.ToString(), true) : ((string)null, false);
            }
            catch { return ((string)null, false); }
        }

        /// <summary>
        /// False for empty and unreadable snapshots alike.
        /// </summary>
        internal static bool IstOssUnion(Dokument d) => string.Equals(Meldeweg(d.SteuerentscheidungSnapshotJson).Meldeweg, nameof(ReportingRoute.OssUnion), System.StringComparison.OrdinalIgnoreCase);
    }
}
