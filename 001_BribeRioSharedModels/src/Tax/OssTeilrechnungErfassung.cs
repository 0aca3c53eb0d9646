using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BribeRio.SharedModels.Buchhaltung;
using BribeRio.SharedModels.Helper;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Abschlags- und Schlussrechnung ins OSS-Verzeichnis ueberfuehren.
    ///
    /// Die Anzahlungen einer Abschlagsrechnung werden je Zahlungseingang erfasst;
    /// eine Rueckzahlung mindert eine zuvor erfasste Anzahlung per Korrektur.
    /// Die Schlussrechnung wird nur mit ihrem Rest nach den erklaerten
    /// Anzahlungen erfasst.
    /// </summary>
    public static class OssTeilrechnungErfassung
    {
        // ------------------------------------------------------------------
        // Identitaet
        // ------------------------------------------------------------------

        public const string Abschlagsrechnung = "Abschlagsrechnung";
        public const string Schlussrechnung = "Schlussrechnung";
        public const string QuelleZahlung = "Zahlungseingang";

        /// <summary>
        /// Der Beleg fuehrt einen anderen Steuersatz als die Steuerentscheidung.
        /// Die Meldezeilen sind nach Verbrauchsland UND Satz zusammengefasst;
        /// ein falscher Satz pro Zeile wuerde zwei Zeilen verschmelzen, deren
        /// Nettobetraege dann zu einem pro Satz unzulaessigen Steuerbetrag
        /// gehoerten. Die Erfassung blockiert: was nachweislich nicht
        /// zu der Entscheidung passt, wird nicht gebucht.
        /// </summary>
        public const string CodeSatzWiderspruch = "OSS_LEDGER_RATE_MISMATCH";

        /// <summary>
        /// Was die Abschlagsrechnung fordert, ist nicht bestimmbar. Ohne die
        /// Forderung laesst sich die Steuer einer Zahlung nicht belegtreu
        /// herausrechnen; es wird nichts erfasst.
        /// </summary>
        public const string CodeForderungUnbekannt = "OSS_DOWN_PAYMENT_CLAIM_UNKNOWN";

        /// <summary>
        /// Ein Zahlungseingang ohne Id. Ohne Id laesst er sich nicht eindeutig
        /// erfassen; es wird nichts erfasst, statt Anteile zu verschieben.
        /// </summary>
        public const string CodeZahlungOhneId = "OSS_DOWN_PAYMENT_NO_ID";

        /// <summary>
        /// Eine Rueckzahlung, die keine erfasste Anzahlung mindern kann.
        /// </summary>
        public const string CodeRueckzahlungOhneAnzahlung = "OSS_DOWN_PAYMENT_REFUND_WITHOUT_ORIGIN";

        /// <summary>
        /// Eine Schlussrechnung ohne Leistung je Steuersatz (Altbeleg). Der Rest
        /// laesst sich nicht rechnen; die Schlussrechnung wird nicht erfasst,
        /// sondern als Warnung gemeldet.
        /// </summary>
        public const string CodeSchlussOhneLeistung = "OSS_FINAL_INVOICE_NO_SUPPLY_BREAKDOWN";

        /// <summary>Eine erklaerte Anzahlung traegt einen anderen Steuersatz oder ein anderes Verbrauchsland als die Schlussrechnung.</summary>
        public const string CodeSchlussAbweichend = "OSS_FINAL_INVOICE_DOWN_PAYMENT_MISMATCH";

        /// <summary>Die erklaerten Anzahlungen uebersteigen die Leistung.</summary>
        public const string CodeSchlussUeberzahlt = "OSS_FINAL_INVOICE_NEGATIVE_REST";

        /// <summary>Die Steuerentscheidung der Schlussrechnung nennt keine OSS-Route, ihre Anzahlungen aber schon.</summary>
        public const string CodeSchlussNichtOss = "OSS_FINAL_INVOICE_NOT_OSS";

        /// <summary>
        /// Trimmed and compared case-insensitively; null yields false.
        /// </summary>
        public static bool IstAbschlag(string belegart) =>
            string.Equals(belegart?.Trim(), Abschlagsrechnung, StringComparison.OrdinalIgnoreCase);

        public static bool IstSchluss(string belegart) =>
            string.Equals(belegart?.Trim(), Schlussrechnung, StringComparison.OrdinalIgnoreCase);

        public static bool IstTeilrechnung(string belegart) => IstAbschlag(belegart) || IstSchluss(belegart);

        /// <summary>
        /// Ein Zahlungseingang, der als Anzahlung zaehlt: ein
        /// Rechnungskorrektur-Eingang und eine Anzahlungsverrechnung fallen heraus.
        /// </summary>
        public static bool ZaehltAlsVereinnahmung(ZahlungseingangModel z) =>
            z != null &&
            z.Betrag != decimal.Zero &&
            !string.Equals(z.Zahlungsart?.Trim(), "Rechnungskorrektur", StringComparison.OrdinalIgnoreCase) &&
            !AnzahlungsVerrechnungRegel.IstAnzahlungsverrechnung(z);

        // ------------------------------------------------------------------
        // Anteile je Zahlung ohne Zaehlung
        // ------------------------------------------------------------------

        /// <summary>
        /// Die Zeilen, die zu EINEM Abschlag erfasst wuerden -- in derselben
        /// Reihenfolge, in der die Erfassung sie schreibt (nach Zahlungsdatum
        /// und Id). Ohne Erfassung berechenbar.
        /// </summary>
        public static OssAnzahlungsAufteilung TeileAuf(Dokument abschlag,
            IEnumerable<ZahlungseingangModel> zahlungen,
            DateTime? grenze = null)
        {
            if (abschlag == null) return Blockiert(null, "OSS_LEDGER_NO_IDENTITY", "Keine Abschlagsrechnung.");

            var quelle = $"{Abschlagsrechnung} {abschlag.Nr}";

            DocumentTaxSnapshot entscheidung;
            try { entscheidung = TaxDecisionSnapshotMapper.Deserialize(abschlag.SteuerentscheidungSnapshotJson); }
            catch (Exception) { return Blockiert(null, "OSS_IMPORT_DECISION_UNREADABLE", quelle + ": Die gespeicherte Steuerentscheidung laesst sich nicht lesen."); }

            if (entscheidung == null)
            {
                return Blockiert(null, "OSS_LEDGER_NO_SNAPSHOT",
                    quelle + ": Die Abschlagsrechnung traegt keine Steuerentscheidung. Ohne sie ist nicht " +
                    "feststellbar, ob ihre Anzahlungen in die OSS-Meldung gehoeren.");
            }

            // Not being OSS is no error. The result carries only the decision and no lines.
            if (entscheidung.ReportingRoute != ReportingRoute.OssUnion)
                return new OssAnzahlungsAufteilung { Entscheidung = entscheidung, NichtOss = true };

            // The rate is rounded to two places, the same way PruefeSatz rounds the document's
            // rates, so the two compare exactly.
            var satz = Math.Round(DezimalWandlung.AusDouble(entscheidung.MwStSatz), 2, MidpointRounding.AwayFromZero);
            // The place of supply wins over the destination country. Upper-casing keeps later
            // comparisons independent of case.
            var verbrauchsland = (entscheidung.PlaceOfSupplyCountry ?? entscheidung.DestinationCountry)
                ?.Trim().ToUpperInvariant();

            var pruefSatz = PruefeSatz(quelle, satz,
                abschlag.AbschlagsrechnungSnapshot?.ForderungGruppen,
                abschlag.AbschlagsrechnungSnapshot?.UstProzent);
            if (pruefSatz != null) return Blockiert(entscheidung, pruefSatz);

            var forderung = AnzahlungsBetragRegel.GefordertLautBeleg(abschlag);
            // Checked before any payment is looked at, so an undeterminable claim blocks even when
            // there are no payments.
            if (forderung.Quelle == BelegForderungQuelle.NichtBestimmbar)
            {
                return Blockiert(entscheidung, CodeForderungUnbekannt,
                    quelle + ": Was die Abschlagsrechnung fordert, ist nicht bestimmbar (kein " +
                    "Abschlagsschnappschuss). Ohne die Forderung laesst sich die Steuer einer Zahlung " +
                    "nicht belegtreu herausrechnen.");
            }

            // Ordering by date and then Id fixes the cumulative split. A different order changes
            // which payment absorbs which rounding cent.
            var geordnet = (zahlungen ?? Enumerable.Empty<ZahlungseingangModel>())
                .Where(ZaehltAlsVereinnahmung)
                .Where(z => !grenze.HasValue || z.Zahlungsdatum.Date < grenze.Value.Date)
                .OrderBy(z => z.Zahlungsdatum)
                .ThenBy(z => z.Id)
                .ToList();

            // Checked after filtering, so ignored receipts without an Id do not block. A single
            // counted one blocks the whole invoice, because the Id becomes key and position number
            // of its entry.
            if (geordnet.Any(z => z.Id <= 0))
            {
                return Blockiert(entscheidung, CodeZahlungOhneId,
                    quelle + ": Ein Zahlungseingang hat keine Id. Ohne sie laesst er sich nicht " +
                    "eindeutig erfassen -- es wird nichts erfasst, statt Anteile zu verschieben.");
            }

            var zeilen = new List<OssAnzahlungsZeile>();
            decimal bisher = default;
            (decimal Netto, decimal Ust) davor = (0m, 0m);

            foreach (var z in geordnet)
            {
                bisher += z.Betrag;

                // Bis zur Zahlung gesamt bereitgestellt (mit dem Anzahlungsbetrag
                // des Dokuments), abzueglich dessen, was zuvor kam.
                var bis = Anteil(Math.Max(0m, bisher), satz, forderung);
                // Each line is the split of the running total minus the split before it, so
                // rounding never drifts: the lines always add up to the split of the total.
                // Example at 19 % on a claim of 100.00 gross (84.03 net, 15.97 tax): a first
                // payment of 50.00 gives 42.02 net and 7.98 tax. A second 50.00 reaches the claim
                // exactly, so it gets 84.03 − 42.02 = 42.01 and 15.97 − 7.98 = 7.99.
                var netto = bis.Netto - davor.Netto;
                var ust = bis.Ust - davor.Ust;
                davor = bis;

                if (netto == 0 && ust == 0)
                {
                    // Ein negativer Eingang liegt vor jeder gezaehlten Zahlung --
                    // keine Anzahlung, deren Erfassung ihn mindern koennte. Er
                    // bleibt benannt, kein stiller Fehlbetrag.
                    if (z.Betrag < 0) zeilen.Add(new OssAnzahlungsZeile { Zahlung = z });
                    // A positive payment that only brings a negative running total closer to zero
                    // also yields nothing and is dropped here without a line.
                    continue;
                }

                zeilen.Add(new OssAnzahlungsZeile { Zahlung = z, Netto = netto, Ust = ust });
            }

            return new OssAnzahlungsAufteilung
            {
                Entscheidung = entscheidung,
                Satz = satz,
                Verbrauchsland = verbrauchsland,
                Zeilen = zeilen
            };
        }

        // ------------------------------------------------------------------
        // Erfassung des Abschlags
        // ------------------------------------------------------------------

        /// <summary>
        /// Die Anzahlungen eines Abschlags, je Zahlungseingang eine Transaktion.
        /// Idempotent: ein vorhandener Eintrag zaehlt als bereits erfasst.
        /// </summary>
        public static OssErfassungsErgebnis ErfasseAnzahlungen(
            Dokument abschlag,
            IReadOnlyList<ZahlungseingangModel> zahlungen,
            OssKonfigurationsStand stand,
            Func<string, string, int, OssTransaction> vorhanden,
            DateTime? grenze = null,
            Func<long, (decimal Netto, decimal Ust)?> bisherGemindert = null,
            Func<string, OssQuartal, OssExchangeRate> kursSuche = null)
        {
            // With OSS switched off, nothing is checked or recorded.
            if (stand == null || !stand.OssAktiv) return new OssErfassungsErgebnis { OssAus = true };

            var aufteilung = TeileAuf(abschlag, zahlungen, grenze);
            if (aufteilung.Blockiert) return new OssErfassungsErgebnis { Befunde = aufteilung.Befunde };
            // A non-OSS down payment invoice counts once as not relevant, however many payments it
            // has.
            if (aufteilung.NichtOss) return new OssErfassungsErgebnis { NichtOssRelevant = 1 };

            // Invariant culture keeps the number text independent of locale, since it is part of
            // the lookup key and of the record.
            var nr = abschlag.Nr.ToString(CultureInfo.InvariantCulture);
            var quelle = $"{Abschlagsrechnung} {nr}";

            var neu = new List<OssTransaction>();
            var bereits = new List<string>();
            var befunde = new List<OssPruefBefund>();
            int ausserhalb = 0, zurueckgestellt = 0;

            // Fuer die Wahl des Ursprungs einer Minderung: die vorhandenen
            // Anzahlungen je Zahlungseingang, die in diesem Lauf neu erfassten
            // und die in diesem Lauf schon geminderten Betraege.
            var mancheNachher = new Dictionary<int, OssTransaction>();
            var mindertNachWort = new HashSet<int>();
            var gemindertHier = new Dictionary<long, (decimal Netto, decimal Ust)>();

            foreach (var zeile in aufteilung.Zeilen)
            {
                var zahlung = zeile.Zahlung;

                if (zeile.Netto == 0 && zeile.Ust == 0)
                {
                    // Eine Rueckzahlung vor jeder gezaehlten Zahlung: benannt,
                    // nie still uebergangen.
                    befunde.Add(Fehler(CodeRueckzahlungOhneAnzahlung,
                        $"{quelle}: {(string.IsNullOrWhiteSpace(zahlung.Zahlungsart) ? "Rueckzahlung" : zahlung.Zahlungsart.Trim())} " +
                        $"vom {zahlung.Zahlungsdatum:dd.MM.yyyy} ({Math.Abs(zahlung.Betrag):0.00}) liegt vor jeder " +
                        "vereinnahmten Anzahlung. Es wurde nichts gemindert -- bitte Datum und Zuordnung pruefen."));
                    continue;
                }

                // Lookup by document type, number and payment Id. A hit is reported as already
                // recorded and nothing is written, which makes repeated runs harmless.
                var vorhandener = vorhanden?.Invoke(Abschlagsrechnung, nr, zahlung.Id);

                if (vorhandener != null)
                {
                    bereits.Add(vorhandener.FachlicherSchluessel);

                    // Die vorhandene Anzahlung steht fuer spaetere Minderungen
                    // dieses Laufs bereit.
                    mancheNachher[zahlung.Id] = vorhandener;
                    continue;
                }

                var beleg = new OssBelegDaten
                {
                    FirmaId             = abschlag.FirmaID,
                    BelegTyp            = Abschlagsrechnung,
                    BelegNummer         = nr,
                    DokumentId          = abschlag.ID > 0 ? (int?)abschlag.ID : null,
                    Quelle              = QuelleZahlung,
                    QuelleId            = zahlung.Id.ToString(CultureInfo.InvariantCulture),
                    PositionNr          = zahlung.Id,
                    Belegdatum          = zahlung.Zahlungsdatum,
                    Beschreibung        = zeile.IstRueckgewaehr
                        ? $"{(string.IsNullOrWhiteSpace(zahlung.Zahlungsart) ? "Rueckzahlung" : zahlung.Zahlungsart.Trim())} " +
                          $"vom {zahlung.Zahlungsdatum:dd.MM.yyyy} zu {quelle}"
                        : $"Anzahlung vom {zahlung.Zahlungsdatum:dd.MM.yyyy} auf {quelle}, " +
                          $"Steuersatz {aufteilung.Satz:0.##} %",
                    Menge               = 1m,
                    Waehrung            = "EUR",
                    Netto               = zeile.Netto,
                    Ust                 = zeile.Ust,
                    Brutto              = zeile.Brutto,
                    RechnungVorhanden   = true,
                    ZahlungDatum        = zahlung.Zahlungsdatum,
                    ZahlungBetrag       = zahlung.Betrag,
                    ErstelltVon         = abschlag.AngelegtVon
                };

                var registrierung = OssBelegErfassung.WirksameRegistrierung(stand, zahlung.Zahlungsdatum);

                // Eine Anzahlung wird als eigener Eintrag erfasst; eine
                // Rueckzahlung mindert weiter unten eine erfasste Anzahlung.
                if (!zeile.IstRueckgewaehr)
                {
                    var transaktion = OssLedgerBuilder.Erstelle(beleg, aufteilung.Entscheidung, registrierung, kursSuche, stand.Niederlassungen, zahlung.Zahlungsdatum.Date);
                    if (transaktion.NichtOssRelevant) { ausserhalb++; continue; }
                    // A payment that could not be recorded is not marked as new either. A later
                    // refund against it therefore ends as a missing-origin error, not a deferral.
                    if (transaktion.Transaktion == null)
                    {
                        befunde.Add(Fehler(string.IsNullOrWhiteSpace(transaktion.Code) ? "OSS_LEDGER_NOT_CREATED" : transaktion.Code,
                            $"{quelle}, Zahlung vom {zahlung.Zahlungsdatum:dd.MM.yyyy}: {transaktion.Grund}"));
                        continue;
                    }
                    neu.Add(transaktion.Transaktion);
                    // New entries are not added to mancheNachher, so a refund in this same run
                    // against them is deferred. A later run, in which vorhanden returns the stored
                    // entry, can then reduce it.
                    mindertNachWort.Add(zahlung.Id);

                    // The entry is still recorded; the need for review only adds a warning
                    // carrying the consumption country.
                    if (transaktion.RequiresReview)
                    {
                        befunde.Add(new OssPruefBefund
                        {
                            Schwere        = OssPruefSchwere.Warnung,
                            Code           = transaktion.Code,
                            Meldung        = $"{quelle}, Zahlung vom {zahlung.Zahlungsdatum:dd.MM.yyyy}: {transaktion.Grund}",
                            Verbrauchsland = transaktion.Transaktion.Verbrauchsland,
                        });
                    }
                    continue;
                }

                // Die Minderung: eine Korrektur zur erfassten Anzahlung.
                var (urspruenglich, zurueckstellen) = WaehleUrsprung(zeile, aufteilung.Zeilen, mancheNachher, mindertNachWort, gemindertHier, bisherGemindert, out var unbekannt);

                // Nothing is recorded when earlier reductions cannot be established, so a stock is
                // never guessed.
                if (unbekannt != null)
                {
                    befunde.Add(Fehler("OSS_CORRECTION_PRIOR_UNKNOWN",
                        $"{quelle}, {beleg.Beschreibung}: Ob fruehere Rueckzahlungen die Anzahlung vom " +
                        $"{unbekannt.TransaktionsDatum:dd.MM.yyyy} schon gemindert haben, ist nicht feststellbar. " +
                        "Die Minderung wurde nicht erfasst."));
                    continue;
                }

                if (urspruenglich == null)
                {
                    if (zurueckstellen)
                    {
                        // Die Anzahlung wurde erst in diesem Lauf erfasst -- die
                        // Minderung wird zurueckgestellt.
                        zurueckgestellt++;
                        continue;
                    }
                    befunde.Add(Fehler(CodeRueckzahlungOhneAnzahlung,
                        $"{quelle}: {beleg.Beschreibung} ({Math.Abs(zahlung.Betrag):0.00}) mindert keine erfasste Anzahlung " +
                        "mit ausreichendem Rest. Die Minderung wurde nicht erfasst -- bitte pruefen, ob die " +
                        "zugehoerige Anzahlung im OSS-Verzeichnis steht."));
                    continue;
                }

                var korrektur = OssKorrekturRegel.Erstelle(beleg, urspruenglich, zahlung.Zahlungsdatum.Date, registrierung,
                    string.IsNullOrWhiteSpace(zahlung.Zahlungsart) ? "Rueckzahlung" : zahlung.Zahlungsart.Trim(), kursSuche);
                if (korrektur.Korrektur == null)
                {
                    befunde.Add(Fehler(string.IsNullOrWhiteSpace(korrektur.Code) ? "OSS_CORRECTION_NOT_CREATED" : korrektur.Code, $"{quelle}: {korrektur.Grund}"));
                    continue;
                }

                var satzErfassung = korrektur.Korrektur;
                // The correction carries the refund's date and amount, not those of the down
                // payment it reduces.
                satzErfassung.ZahlungDatum  = zahlung.Zahlungsdatum;
                satzErfassung.ZahlungBetrag = zahlung.Betrag;
                // The correction takes over the original's transaction kind only within the same
                // OSS year and quarter. A correction falling into another quarter keeps the kind
                // set by OssKorrekturRegel.
                if (satzErfassung.OssJahr == urspruenglich.OssJahr && satzErfassung.OssQuartal == urspruenglich.OssQuartal)
                    satzErfassung.TransaktionsArt = urspruenglich.TransaktionsArt;

                neu.Add(satzErfassung);

                // Was hier gemindert wird, zaehlt fuer die naechste Minderung
                // derselben Anzahlung mit.
                gemindertHier[urspruenglich.Id] = gemindertHier.TryGetValue(urspruenglich.Id, out var bisher)
                    ? (bisher.Netto + zeile.Netto, bisher.Ust + zeile.Ust)
                    : (zeile.Netto, zeile.Ust);
            }

            return new OssErfassungsErgebnis
            {
                Neu               = neu,
                BereitsErfasst    = bereits,
                NichtOssRelevant  = ausserhalb,
                Befunde           = befunde,
                Zurueckgestellt   = zurueckgestellt
            };
        }

        /// <summary>
        /// Die Anzahlung, an der eine Minderung ansetzt: unter den vor der
        /// Rueckzahlung liegenden, erfassten Anzahlungen zuerst die juengste,
        /// deren Restvorrat dem Betrag der Minderung entspricht, sonst die
        /// juengste, die sich hoch genug mindern laesst.
        ///
        /// Findet sich keine, meldet der zweite Wert, ob eine vorherige Anzahlung
        /// erst in diesem Lauf erfasst wurde -- dann wird die Minderung
        /// zurueckgestellt.
        /// </summary>
        private static (OssTransaction Ursprung, bool Zurueckstellen) WaehleUrsprung(OssAnzahlungsZeile rueck,
            IReadOnlyList<OssAnzahlungsZeile> alle,
            IReadOnlyDictionary<int, OssTransaction> erfasst,
            IReadOnlySet<int> neuInDiesemLauf,
            IReadOnlyDictionary<long, (decimal Netto, decimal Ust)> gemindertInDiesemLauf,
            Func<long, (decimal Netto, decimal Ust)?> bisherGemindert,
            out OssTransaction unbekannt)
        {
            unbekannt = null;

            // Nur Anzahlungen, die vor der Rueckzahlung liegen (Datum, dann Id),
            // mit ihrem Vorrat nach den bisherigen Minderungen.
            var vor = new List<(OssTransaction T, decimal Netto, decimal Ust)>();
            bool wartet = false;
            // Only non-refund lines with an amount that lie strictly before the refund, by date
            // and then Id. This is the same order TeileAuf writes its lines in.
            foreach (var a in alle.Where(a => !a.IstRueckgewaehr
                                              && (a.Netto != decimal.Zero || a.Ust != decimal.Zero)
                                              && (a.Zahlung.Zahlungsdatum < rueck.Zahlung.Zahlungsdatum
                                                  || (a.Zahlung.Zahlungsdatum == rueck.Zahlung.Zahlungsdatum && a.Zahlung.Id < rueck.Zahlung.Id))))
            {
                // Not in the recorded set means either created in this run, so the refund may
                // wait, or never recorded because it was not OSS-relevant or failed. Those are
                // skipped.
                if (!erfasst.TryGetValue(a.Zahlung.Id, out var eintrag))
                {
                    if (neuInDiesemLauf.Contains(a.Zahlung.Id)) wartet = true;
                    continue;
                }

                var bisher = default((decimal Netto, decimal Ust));
                if (bisherGemindert != null)
                {
                    var b = bisherGemindert(eintrag.Id);
                    // A supplied callback that returns null means this entry's earlier reductions
                    // are unknown. The whole choice stops rather than pick an origin with an
                    // overstated stock. Without a callback, reductions from earlier runs count as
                    // zero.
                    if (b == null) { unbekannt = eintrag; return (null, false); }
                    bisher = b.Value;
                }
                if (gemindertInDiesemLauf.TryGetValue(eintrag.Id, out var eben))
                    bisher = (bisher.Netto + eben.Netto, bisher.Ust + eben.Ust);

                // Reductions are negative amounts, because refund lines carry negative net and
                // tax. Adding them to the original amounts gives the remaining stock, and a stock
                // below zero counts as zero.
                vor.Add((eintrag,
                    Math.Max(0m, eintrag.OriginalNetto + bisher.Netto),
                    Math.Max(0m, eintrag.OriginalUst + bisher.Ust)));
            }

            var betragNetto = Math.Abs(rueck.Netto);
            var betragUst = Math.Abs(rueck.Ust);

            // (1) Die jüngste voll deckende Anzahlung; (2) sonst die jüngste, die
            // sich überhaupt hoch genug mindern lässt.
            vor.Reverse(); // erfasste Reihenfolge, jüngste zuerst
            // First choice is the youngest down payment whose remaining gross matches the refund
            // to within one cent, so refunding a whole payment reduces that very payment. In the
            // example above, a refund of 50.00 after both payments splits as −42.01 / −7.99 and
            // matches the second payment's stock exactly.
            var deckend = vor.FirstOrDefault(k => Math.Abs((k.Netto + k.Ust) - (betragNetto + betragUst)) <= 0.01m);
            if (deckend.T != null) return (deckend.T, false);
            // Otherwise the youngest payment whose net and tax each cover the refund, with one
            // cent of tolerance per part. A refund is never spread over several down payments; one
            // larger than every single remaining stock finds none.
            var ausreichend = vor.FirstOrDefault(k => k.Netto + 0.01m >= betragNetto && k.Ust + 0.01m >= betragUst);
            if (ausreichend.T != null) return (ausreichend.T, false);
            // The wait flag only matters when nothing was found. It turns the missing origin into
            // a deferral instead of an error.
            return (null, wartet);
        }

        /// <summary>
        /// Netto und Steuer eines Bruttobetrags zum Satz; deckt er die Forderung
        /// des Belegs genau, gelten deren Betraege.
        /// </summary>
        private static (decimal Netto, decimal Ust) Anteil(decimal brutto, decimal satz, BelegForderung forderung)
        {
            if (brutto == 0m) return (0m, 0m);
            // When the running total equals the claimed gross exactly, the claim's own net and tax
            // are used. A fully paid invoice is then recorded with the document's amounts, even
            // where the document rounded differently from the formula below.
            if (brutto == forderung.Brutto) return (forderung.Netto, forderung.Ust);
            // Tax is taken out of the gross, with half cents rounded away from zero. Example:
            // 119.00 at 19 % gives 119 × 19 / 119 = 19.00 tax and 100.00 net.
            var ust = Math.Round(brutto * satz / (100m + satz), 2, MidpointRounding.AwayFromZero);
            return (brutto - ust, ust);
        }

        // ------------------------------------------------------------------
        // Schlussrechnung: der Rest
        // ------------------------------------------------------------------

        /// <summary>
        /// Was die Schlussrechnung netto, Steuer und Brutto angeben muss: ihre
        /// Leistung ohne die erklaerten Anzahlungen. Ohne Erfassung berechenbar.
        /// </summary>
        public static OssSchlussRest BerechneRest(Dokument schluss, IEnumerable<OssTransaction> anzahlungen)
        {
            if (schluss == null) return BlockiertRest(null, "OSS_LEDGER_NO_IDENTITY", "Keine Schlussrechnung.");

            var quelle = $"{Schlussrechnung} {schluss.Nr}";
            var anz = (anzahlungen ?? Enumerable.Empty<OssTransaction>()).Where(t => t != null).ToList();

            DocumentTaxSnapshot entscheidung;
            try { entscheidung = TaxDecisionSnapshotMapper.Deserialize(schluss.SteuerentscheidungSnapshotJson); }
            catch (Exception) { return BlockiertRest(null, "OSS_IMPORT_DECISION_UNREADABLE", quelle + ": Die gespeicherte Steuerentscheidung laesst sich nicht lesen."); }

            if (entscheidung == null)
            {
                return BlockiertRest(null, "OSS_LEDGER_NO_SNAPSHOT",
                    quelle + ": Die Schlussrechnung traegt keine Steuerentscheidung. Ohne sie ist nicht " +
                    "feststellbar, ob sie in die OSS-Meldung gehoert.");
            }

            if (entscheidung.ReportingRoute != ReportingRoute.OssUnion)
            {
                // Without down payments, a non-OSS final invoice is simply not relevant. If down
                // payments already stand in the register, it is still not recorded, but a warning
                // names the conflict between the two decisions.
                return anz.Count == 0
                    ? new OssSchlussRest { Entscheidung = entscheidung, NichtOss = true }
                    : new OssSchlussRest
                    {
                        Entscheidung = entscheidung,
                        NichtOss = true,
                        Befunde = new[]
                        {
                            new OssPruefBefund
                            {
                                Schwere = OssPruefSchwere.Warnung,
                                Code = CodeSchlussNichtOss,
                                Meldung = quelle + " ist laut Steuerentscheidung kein OSS-Umsatz, ihre Anzahlungen " +
                                          "stehen aber im OSS-Verzeichnis. Bitte pruefen, welche Entscheidung stimmt."
                            }
                        }
                    };
            }

            var satz = Math.Round(DezimalWandlung.AusDouble(entscheidung.MwStSatz), 2, MidpointRounding.AwayFromZero);
            var land = (entscheidung.PlaceOfSupplyCountry ?? entscheidung.DestinationCountry)?.Trim().ToUpperInvariant();

            // Supply per rate comes from BasisGruppen. Groups with zero net and zero tax are
            // ignored here, as they are in PruefeSatz.
            var abschlagGruppen = (schluss.AbschlagsrechnungSnapshot?.BasisGruppen ?? new List<AbschlagsSteuergruppe>())
                .Where(g => g != null && (g.Netto != decimal.Zero || g.Ust != decimal.Zero))
                .ToList();

            if (abschlagGruppen.Count == 0)
            {
                // A warning, not an error: without the breakdown the rest cannot be computed and
                // has to be declared by hand.
                return BlockiertRest(entscheidung, CodeSchlussOhneLeistung,
                    quelle + ": Die Schlussrechnung fuehrt keine Leistung je Steuersatz (Altbeleg). Den Rest " +
                    "nach den Anzahlungen bitte von Hand pruefen und erklaeren.", OssPruefSchwere.Warnung);
            }

            // Derselbe Satz wie bei der Erfassung des Abschlags: sonst verrechnet
            // die Schlussrechnung Zeilen zu einem anderen Satz gegeneinander.
            var pruefSatz = PruefeSatz(quelle, satz, abschlagGruppen, null);
            if (pruefSatz != null) return BlockiertRest(entscheidung, pruefSatz);

            // Verrechnet wird nur Gleiches mit Gleichem: eine Anzahlung zu einem
            // anderen Steuersatz oder Verbrauchsland blockiert die Erfassung.
            var widerspruch = anz.FirstOrDefault(t =>
                !string.Equals(t.Verbrauchsland?.Trim(), land, StringComparison.OrdinalIgnoreCase)
                || Math.Round(t.VatSatz, 2) != satz);
            if (widerspruch != null)
            {
                return BlockiertRest(entscheidung, CodeSchlussAbweichend,
                    quelle + $" ({land}, {satz:0.##} %): Die Anzahlung {widerspruch.BelegTyp} {widerspruch.BelegNummer} " +
                    $"vom {widerspruch.TransaktionsDatum:dd.MM.yyyy} wurde mit {widerspruch.Verbrauchsland}, " +
                    $"{widerspruch.VatSatz:0.##} % erklaert. Verrechnet wird nur Gleiches mit Gleichem -- der Rest " +
                    "wurde nicht erfasst.");
            }

            var rest = new OssSchlussRest
            {
                Entscheidung = entscheidung,
                Satz = satz,
                LeistungNetto = Math.Round(abschlagGruppen.Sum(g => g.Netto), 2, MidpointRounding.AwayFromZero),
                LeistungUst = Math.Round(abschlagGruppen.Sum(g => g.Ust), 2, MidpointRounding.AwayFromZero),
                AnzahlungNetto = anz.Sum(t => t.OriginalNetto),
                AnzahlungUst = anz.Sum(t => t.OriginalUst)
            };

            // Example: supply of 1000.00 net and 190.00 tax against declared down payments of
            // 1200.00 net and 228.00 tax. That rest is negative and is blocked rather than
            // recorded.
            if (rest.Netto < 0 || rest.Ust < 0)
            {
                return BlockiertRest(entscheidung, CodeSchlussUeberzahlt,
                    quelle + $": Die erklaerten Anzahlungen ({rest.AnzahlungNetto:0.00} netto, {rest.AnzahlungUst:0.00} " +
                    $"Steuer) uebersteigen die Leistung ({rest.LeistungNetto:0.00} netto, {rest.LeistungUst:0.00} Steuer). " +
                    "Eine negative Schlussrechnung wird nicht erfasst -- bitte pruefen (Erstattung?).");
            }

            return rest;
        }

        /// <summary>
        /// Die Schlussrechnung als OSS-Satz mit dem Netto- und Steuerbetrag des
        /// Restes, erfasst ueber den Standardweg der Belegerfassung.
        /// </summary>
        public static OssErfassungsErgebnis ErfasseSchluss(
            Dokument schluss,
            IReadOnlyList<OssTransaction> anzahlungen,
            OssKonfigurationsStand stand,
            Func<string, string, int, OssTransaction> vorhanden,
            Func<string, OssQuartal, OssExchangeRate> kursSuche = null)
        {
            if (stand == null || !stand.OssAktiv) return new OssErfassungsErgebnis { OssAus = true };

            var rest = BerechneRest(schluss, anzahlungen);
            if (rest.Blockiert) return new OssErfassungsErgebnis { Befunde = rest.Befunde };
            if (rest.NichtOss) return new OssErfassungsErgebnis { NichtOssRelevant = 1, Befunde = rest.Befunde };

            var nr = schluss.Nr.ToString(CultureInfo.InvariantCulture);

            // Looked up before the zero check, so a final invoice that is already recorded is
            // reported as such.
            var vorhandenTx = vorhanden?.Invoke(Schlussrechnung, nr, rest.PositionNr);
            if (vorhandenTx != null) return new OssErfassungsErgebnis { BereitsErfasst = new[] { vorhandenTx.FachlicherSchluessel } };

            // Nothing is written here, so no entry marks the invoice as done; every later run
            // computes the same zero again.
            if (rest.Netto == 0 && rest.Ust == 0)
            {
                // Die Anzahlungen decken die Leistung lueckenlos: nichts zu melden.
                return new OssErfassungsErgebnis();
            }

            var beleg = new OssBelegDaten
            {
                FirmaId             = schluss.FirmaID,
                BelegTyp            = Schlussrechnung,
                BelegNummer         = nr,
                DokumentId          = schluss.ID > 0 ? (int?)schluss.ID : null,
                Quelle              = "Dokument",
                QuelleId            = schluss.ID > 0 ? schluss.ID.ToString(CultureInfo.InvariantCulture) : null,
                PositionNr          = rest.PositionNr,
                Belegdatum          = schluss.Datum,
                Beschreibung        = $"{Schlussrechnung} {nr}: Leistung {rest.LeistungNetto + rest.LeistungUst:0.00} " +
                                      $"abzueglich erklaerter Anzahlungen {rest.AnzahlungNetto + rest.AnzahlungUst:0.00}, " +
                                      $"Steuersatz {rest.Satz:0.##} %",
                Menge               = 1m,
                Waehrung            = "EUR",
                Netto               = rest.Netto,
                Ust                 = rest.Ust,
                Brutto              = rest.Netto + rest.Ust,
                RechnungVorhanden   = true,
                ErstelltVon         = schluss.AngelegtVon
            };

            // Recorded through the standard capture path, which receives the same vorhanden
            // lookup.
            return OssBelegErfassung.Erfasse(new[] { beleg }, rest.Entscheidung, stand, vorhanden, kursSuche);
        }

        // ------------------------------------------------------------------
        // Gemeinsam
        // ------------------------------------------------------------------

        /// <summary>
        /// Der Satz im Beleg muss zur Steuerentscheidung passen oder fehlen.
        /// Fuehrt der Beleg mehrere Saetze, wird nichts erfasst. Ohne Satz je
        /// Steuergruppe gilt der ausgewiesene Prozentsatz, sofern groesser null.
        /// </summary>
        private static OssPruefBefund PruefeSatz(string kennung, decimal satz,
            IEnumerable<AbschlagsSteuergruppe> gruppen,
            decimal? ustProzent)
        {
            var imBeleg = (gruppen ?? Enumerable.Empty<AbschlagsSteuergruppe>())
                .Where(g => g != null && (g.Netto != decimal.Zero || g.Ust != decimal.Zero))
                .Select(g => Math.Round(g.UstProzent, 2, MidpointRounding.AwayFromZero))
                .Distinct()
                .OrderBy(s => s)
                .ToList();

            // Several rates block the whole document, because one entry carries only the
            // decision's single rate.
            if (imBeleg.Count > 1)
            {
                return Fehler("OSS_LEDGER_RATE_AMBIGUOUS", kennung + ": Der Beleg fuehrt mehrere Steuersaetze (" +
                    string.Join(", ", imBeleg.Select(s => $"{s:0.##} %")) +
                    "). Ein Eintrag traegt den Satz der Steuerentscheidung -- die Meldezeilen wuerden zu einer " +
                    "Zeile mit falschem Steuerbetrag verschmelzen. Es wird nichts erfasst.");
            }

            // A single group rate wins. Without groups, the printed percentage counts only above
            // zero, so a zero or missing percentage means no rate check at all.
            decimal? imErfassungssatz = imBeleg.Count == 1
                ? imBeleg[0]
                : ustProzent.HasValue && ustProzent.Value > 0m
                    ? Math.Round(ustProzent.Value, 2)
                    : (decimal?)null;

            if (imErfassungssatz.HasValue && imErfassungssatz.Value != satz)
            {
                return Fehler(CodeSatzWiderspruch,
                    kennung + $": Der Beleg weist {imErfassungssatz.Value:0.##} % aus, die Steuerentscheidung " +
                    $"{satz:0.##} %. Es wird nichts erfasst, weil die Meldezeile sonst einen Steuerbetrag truege, " +
                    "der nicht zu ihrem Satz passt.");
            }

            return null;
        }

        private static OssAnzahlungsAufteilung Blockiert(DocumentTaxSnapshot entscheidung, string code, string meldung) =>
            Blockiert(entscheidung, Fehler(code, meldung));

        private static OssAnzahlungsAufteilung Blockiert(DocumentTaxSnapshot entscheidung, OssPruefBefund befund) =>
            new OssAnzahlungsAufteilung { Entscheidung = entscheidung, Blockiert = true, Befunde = new[] { befund } };

        private static OssSchlussRest BlockiertRest(DocumentTaxSnapshot entscheidung, string code, string meldung,
            OssPruefSchwere schwere = OssPruefSchwere.Fehler) =>
            BlockiertRest(entscheidung, new OssPruefBefund { Schwere = schwere, Code = code, Meldung = meldung });

        private static OssSchlussRest BlockiertRest(DocumentTaxSnapshot entscheidung, OssPruefBefund befund) =>
            new OssSchlussRest { Entscheidung = entscheidung, Blockiert = true, Befunde = new[] { befund } };

        private static OssPruefBefund Fehler(string code, string meldung) =>
            new OssPruefBefund { Schwere = OssPruefSchwere.Fehler, Code = code, Meldung = meldung };

    }
}
