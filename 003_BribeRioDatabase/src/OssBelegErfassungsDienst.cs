using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Abrechnung;
using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.Tax;

namespace BribeRio.Database
{
    /// <summary>
    /// Traegt einen ausgestellten steuerwirksamen Beleg in das OSS-Verzeichnis ein.
    ///
    /// <para>Gespeichert wird zuerst, das Verzeichnis kommt danach, und scheitert es, liegt der
    /// <b>Beleg</b> trotzdem richtig beim Kunden. Ein fehlender Ledger-Eintrag ist <i>nachholbar</i>.
    /// Der Aufrufer spricht danach mit dem Anwender.</para>
    ///
    /// <list type="number">
    ///   <item><description>
    ///     <b>Die Aktivierung.</b> Ohne aktive OSS-Konfiguration (<c>OssAktiv</c>) wird nichts
    ///     geschrieben. Die Konfiguration <i>eines anderen Mandanten</i> ist dagegen eine harte
    ///     <see cref="CodeFremderMandant"/>-Abweisung -- das ist ein Fehler, kein „nicht angeschlossen".
    ///   </description></item>
    ///   <item><description>
    ///     <b>Der Fehlerstil.</b> Was am Ende fehlschlaegt: <c>try/catch</c> mit
    ///     <c>Fehler = ex.GetType().Name + ": " + ex.Message</c>.
    ///   </description></item>
    /// </list>
    ///
    /// <para>
    /// Takt ist die <b>Position</b>, nicht die Belegnummer: ein Beleg kommt deshalb auf mehr als
    /// eine Ledger-Zeile.
    /// </para>
    ///
    /// <para>
    /// Minderungen (Gutschriften) werden gegen die Eintraege ihrer Originalrechnung erfasst; fehlt
    /// der Ursprung, entsteht kein Datensatz, sondern ein Befund.
    /// </para>
    /// </summary>
    public static class OssBelegErfassungsDienst
    {
        // ------------------------------------------------------------------
        // Befundcodes
        // ------------------------------------------------------------------

        /// <summary>Die Konfiguration gehoert zu einem anderen Mandanten als der Beleg.</summary>
        public const string CodeFremderMandant = "OSS_LEDGER_WRONG_TENANT";

        /// <summary>Der Beleg hat keine Id oder keine Nummer und ist deshalb nicht eintragbar.</summary>
        public const string CodeKeineIdentitaet = "OSS_LEDGER_NO_IDENTITY";

        /// <summary>Der Beleg traegt keine gespeicherte Belegrechnung.</summary>
        public const string CodeKeineBerechnung = "OSS_LEDGER_NO_CALCULATION";

        /// <summary>Der Satz der Rechnung passt nicht zum Satz der Steuerentscheidung.</summary>
        public const string CodeSatzWiderspruch = "OSS_LEDGER_RATE_MISMATCH";

        /// <summary>Die Anzahlungen einer Schlussrechnung stehen nicht vollstaendig im OSS-Verzeichnis.</summary>
        public const string CodeAnzahlungenUnvollstaendig = "OSS_FINAL_INVOICE_DOWN_PAYMENTS_INCOMPLETE";

        // ------------------------------------------------------------------
        // Ruecknahme
        // ------------------------------------------------------------------

        /// <summary>Der bezogene Ursprung ist nicht feststellbar. Ohne ihn wird nichts erzeugt.</summary>
        public const string CodeOriginalUnbekannt = "OSS_CORRECTION_ORIGIN_NOT_FOUND";

        /// <summary>Der bezogene Ursprung ist keine OSS-Transaktion -- die Rechnung mindert ihn nicht.</summary>
        public const string CodeOriginalNichtAngeschlossen = "OSS_CORRECTION_ORIGIN_NOT_CONNECTED";

        /// <summary>
        /// Erfasst einen gespeicherten Beleg: Minderungen, Teilrechnungen und steuerwirksame
        /// Rechnungen gehen je ihren eigenen Weg.
        /// </summary>
        public static async Task<Ergebnis> ErfasseDokumentAsync(IBribeRioDatabase db, Dokument dokument)
        {
            try
            {
                var stand = OssKonfigurationsCache.Aktuell;
                // kein OSS-Mandant: kein Befund, kein Schreibzugriff.
                if (stand is null || !stand.OssAktiv || dokument is null)
                    return new Ergebnis { Fachlich = new OssErfassungsErgebnis { OssAus = true } };

                // eine Konfiguration, die nicht zum Beleg gehoert, wird nicht benutzt.
                if (OssKonfigurationsCache.GeladeneFirmaId != dokument.FirmaID)
                    return Befund(OssPruefSchwere.Fehler, CodeFremderMandant,
                        $@"Die OSS-Konfiguration gehoert zu einem anderen Mandanten als der Beleg. Der Umsatz wurde nicht erfasst.");

                // fail-closed auf der Identität — ein Beleg ohne Nummer ist nicht adressierbar, also nicht eintragbar.
                if (dokument.ID <= 0 || dokument.Nr <= 0)
                    return Befund(OssPruefSchwere.Fehler, CodeKeineIdentitaet,
                        "Der Beleg hat keine Nummer. Ohne sie laesst sich der Umsatz nicht eindeutig erfassen.");

                var art = dokument.DokumentTyp;

                // Reducing types are checked first, so a credit type never takes the
                // partial-invoice or plain-invoice path.
                if (OssBelegPositionen.IstMindernd(art))
                    return await ErfasseMinderungAsync(db, dokument, stand).ConfigureAwait(false);

                // Anzahlungen und Schlussrechnung brauchen den Vorgang, nicht nur den Beleg.
                if (OssTeilrechnungErfassung.IstTeilrechnung(art))
                    return await ErfasseTeilrechnungAsync(db?.OssLedger,
                        db == null ? null : new OssTeilrechnungsQuelle(db), dokument, stand)
                        .ConfigureAwait(false);

                // Types that neither reduce, belong to a partial-invoice process nor are
                // tax-relevant give an empty result, not OssAus.
                if (!OssBelegPositionen.IstSteuerwirksam(art))
                    return new Ergebnis();

                // aus dem GESPEICHERTEN Beleg, nie aus dem Arbeitsstand.
                var abbildung = OssBelegPositionen.Aus(dokument.FirmaID, art,
                    dokument.Nr.ToString(CultureInfo.InvariantCulture),
                    dokument.Datum, dokument.ID, dokument.CalculationSnapshot,
                    "EUR", dokument.AngelegtVon, true);
                // die Abbildung kann schon die Zeilen verweigern -- dann wird nichts geschrieben.
                if (abbildung.Befunde.Count > 0)
                    return new Ergebnis { Fachlich = new OssErfassungsErgebnis { Befunde = abbildung.Befunde } };

                // ohne gespeicherte Belegrechnung gibt es keine Zeilen.
                if (abbildung.Positionen.Count == 0)
                    return Befund(OssPruefSchwere.Fehler, CodeKeineBerechnung,
                        $"{art} {dokument.Nr} traegt keine gespeicherte Belegrechnung. " +
                        $@"Der Umsatz wurde nicht erfasst.");

                // der Satz der gespeicherten Belegrechnung muss zum Satz der Steuerentscheidung passen,
                // sonst truege die Meldezeile eine Steuer, die nicht zu ihrem Satz passt.
                var entscheidung = TaxDecisionSnapshotMapper.Deserialize(dokument.SteuerentscheidungSnapshotJson);
                if (entscheidung != null)
                {
                    var belegSatz = dokument.CalculationSnapshot.TaxBreakdown.Where(b => b != null
                        && (b.TotalNetAmount != decimal.Zero || b.TotalVatAmount != decimal.Zero)
                    ).Select(b => b.TaxRate).FirstOrDefault();
                    // Rates are compared after rounding to two places; 19.004 and 19 match. Only
                    // the first tax line with a nonzero net or VAT amount is compared. With no
                    // such line the invoice rate is 0 and matches only a decision rate that rounds
                    // to 0.
                    if (decimal.Round(belegSatz, 2)
                        != decimal.Round((decimal)entscheidung.MwStSatz, 2))
                        return Befund(OssPruefSchwere.Fehler, CodeSatzWiderspruch,
                            $"{art} {dokument.Nr}: Die Rechnung weist {belegSatz:0.##} % aus, " +
                            $"die Steuerentscheidung {entscheidung.MwStSatz:0.##} %. Der Umsatz wurde " +
                            $"nicht erfasst, weil die Meldezeile sonst einen Steuerbetrag truege, der nicht zu ihrem Satz passt.");
                }

                // The marketplace check needs no ledger access and never stops the write. A
                // warning from it is added after ErfasseAsync returns, and all counters are
                // carried over unchanged.
                var marktplatzBefund = PruefeMarktplatzBetrag(entscheidung, dokument);
                var ergebnis = await ErfasseAsync(db, abbildung.Positionen, entscheidung).ConfigureAwait(false);

                // der Marktplatzhinweis kommt zu den Befunden; die Rechnung ist schon gespeichert,
                // der Anwender bekommt den Hinweis.
                return marktplatzBefund == null ? ergebnis : new Ergebnis
                {
                    Fachlich = new OssErfassungsErgebnis
                    {
                        OssAus = ergebnis.Fachlich.OssAus,
                        Neu = ergebnis.Fachlich.Neu,
                        BereitsErfasst = ergebnis.Fachlich.BereitsErfasst,
                        NichtOssRelevant = ergebnis.Fachlich.NichtOssRelevant,
                        Befunde = ergebnis.Fachlich.Befunde.Concat(new[] { marktplatzBefund }).ToList()
                    },
                    Geschrieben = ergebnis.Geschrieben,
                    Kollisionen = ergebnis.Kollisionen,
                    Fehler = ergebnis.Fehler
                };
            }
            catch (Exception ex)
            {
                // Failures come back as Fehler, not as an exception. The saved document stays, and
                // the ledger entry can be made later.
                return new Ergebnis { Fehler = ex.GetType().Name + ": " + ex.Message };
            }
        }

        /// <summary>
        /// Prueft die Marktplatzangaben der Steuerentscheidung gegen die Steuer der Rechnung.
        /// Verlangt die Bewertung eine Pruefung, entsteht eine Warnung.
        /// </summary>
        private static OssPruefBefund PruefeMarktplatzBetrag(DocumentTaxSnapshot snapshot,
            Dokument dokument)
        {
            if (snapshot == null || !snapshot.HatMarktplatzangaben) return null;
            if (!snapshot.MarktplatzCollectAndRemit) return null;

            // The rule is given the VAT total of the saved calculation. Without that value no
            // warning is raised.
            var netto = dokument.CalculationSnapshot?.TaxBreakdown is { Count: > 0 } toepfe
                ? toepfe.Sum(t => t.TotalVatAmount) : (decimal?)null;
            if (!netto.HasValue) return null;
            var regel = MarktplatzSteuerRegel.Bewerte(new MarktplatzSteuerInfo
            {
                Marktplatz = snapshot.MarktplatzName ?? "Marktplatz",
                CollectAndRemit = snapshot.MarktplatzCollectAndRemit,
                SteuerArt = snapshot.MarktplatzSteuerArt,
                EinbehalteneSteuer = snapshot.MarktplatzEinbehalteneSteuer ?? 0m,
                Waehrung = snapshot.MarktplatzWaehrung,
                SteuerReferenz = snapshot.MarktplatzSteuerReferenz,
                LieferLandIso2 = snapshot.MarktplatzLieferlandIso2,
                ArtikelStandortIso2 = snapshot.MarktplatzArtikelstandortIso2,
                AngabenWiderspruechlich = snapshot.MarktplatzAngabenWiderspruechlich
            }, netto.Value);
            // A warning is raised only when the rule asks for review and also supplies a non-blank
            // hint.
            if (!regel.RequiresReview || string.IsNullOrWhiteSpace(regel.Hinweis)) return null;
            return new OssPruefBefund
            {
                Schwere = OssPruefSchwere.Warnung,
                Code = regel.Code,
                Meldung = $"{dokument.DokumentTyp} {dokument.Nr}: {regel.Hinweis}"
            };
        }

        // ------------------------------------------------------------------
        // Die Ruecknahme
        // ------------------------------------------------------------------

        /// <summary>
        /// Eine Gutschrift / Rückrechnung mindert einen erfassten OSS-Umsatz. Der Ursprung kommt aus
        /// dem Beleg -- nicht rekonstruiert. Fehlt er oder ist er keine OSS-Transaktion, entsteht kein
        /// Datensatz: die Minderung ist nachholbar, der Besitzer entscheidet.
        /// Eine Gutschrift über mehrere Artikel mindert <b>mehrere</b> Ledger-Zeilen -- eine einzige
        /// Gegenzeile liesse die Kleinteile unangetastet.
        /// </summary>
        private static async Task<Ergebnis> ErfasseMinderungAsync(IBribeRioDatabase db,
            Dokument dokument, OssKonfigurationsStand stand)
        {
            var abbildung = OssMinderungsBeleg.Aus(dokument);
            if (abbildung.Befunde.Count > 0)
                return new Ergebnis { Fachlich = new OssErfassungsErgebnis { Befunde = abbildung.Befunde } };
            // ohne Wirkung oder ohne Minderungsblock gibt es nichts zu mindern:
            if (abbildung.OhneWirkung || abbildung.Bloecke.Count == 0)
                return new Ergebnis();

            var ledger = db?.OssLedger;
            // A missing ledger is an error, not a finding. The credit note itself is already
            // saved.
            if (db == null || ledger == null)
                return new Ergebnis
                {
                    Fehler = "Kein Zugriff auf den OSS-Ledger. Der Beleg ist gespeichert; die Minderung wurde nicht erfasst."
                };

            var kennung = $"{(dokument.DokumentTyp ?? string.Empty).Trim()} {dokument.Nr}";
            var original = await LadeOriginalAsync(db, abbildung).ConfigureAwait(false);
            if (original is null)
                return Befund(OssPruefSchwere.Fehler, CodeOriginalUnbekannt,
                    $"{kennung}: Die Originalrechnung ist nicht feststellbar. Ohne sie wird keine " +
                    "Minderung erzeugt -- bitte pruefen, ob der Beleg einen OSS-Umsatz mindert.");

            var originalArt = (original.DokumentTyp ?? string.Empty).Trim();

            // ein Abschlag wird nicht gemindert, eine Schlussrechnung schon.
            if (OssTeilrechnungErfassung.IstAbschlag(originalArt))
                return new Ergebnis();
            if (!OssBelegPositionen.IstSteuerwirksam(originalArt) && !OssTeilrechnungErfassung.IstSchluss(originalArt))
                return Befund(OssPruefSchwere.Warnung, CodeOriginalNichtAngeschlossen,
                    $"{kennung} bezieht sich auf {originalArt} {original.Nr}. Diese Belegart ist nicht " +
                    "an den OSS angeschlossen -- die Minderung bitte von Hand beruecksichtigen.");

            var originalNummer = original.Nr.ToString(CultureInfo.InvariantCulture);
            // jeder Posten der Minderung sucht den Eintrag, den sein Ursprung angelegt hat.
            var positionen = abbildung.Bloecke.Select(b => b.PositionNr)
                .Concat((original.CalculationSnapshot?.TaxBreakdown ?? new List<TaxBreakdownItem>())
                    .Where(b => b != null)
                    .Select(b => OssBelegPositionen.SatzSchluessel(b.TaxRate)))
                .Distinct().ToList();
            var ursprung = new List<OssTransaction>();
            foreach (var pos in positionen)
            {
                // Positions with no ledger row are left out of the origin list.
                var t = await ledger.GetTransaktionAsync(originalArt, originalNummer, pos).ConfigureAwait(false);
                if (t != null) ursprung.Add(t);
            }
            // ob der Ursprung ueber den OSS gemeldet wurde, sagt seine Steuerentscheidung.
            var snapshot = TaxDecisionSnapshotMapper.Deserialize(original.SteuerentscheidungSnapshotJson);
            // Three states: null when the original carries no tax decision, otherwise whether its
            // reporting route was OSS.
            bool? urspruenglichOss = snapshot == null ? null
                : snapshot.ReportingRoute == ReportingRoute.OssUnion;
            var bekannt = new Dictionary<string, OssTransaction>(StringComparer.Ordinal);
            foreach (var block in abbildung.Bloecke)
            {
                var u = await ledger.GetTransaktionAsync(block.BelegTyp, block.BelegNummer, block.PositionNr).ConfigureAwait(false);
                if (u != null) bekannt[$"{block.BelegTyp}|{block.BelegNummer}|{block.PositionNr}"] = u;
            }

            // The first block's type and number identify the credit document itself.
            // LadeBisherGemindertAsync leaves that document's own entries out of the earlier
            // reductions, so running the same credit note again does not count it against itself.
            var block0 = abbildung.Bloecke[0];
            var bisher = await LadeBisherGemindertAsync(ledger, ursprung, block0.BelegTyp, block0.BelegNummer)
                .ConfigureAwait(false);
            var fachlich = OssMinderungsErfassung.Erfasse(abbildung.Bloecke, ursprung, urspruenglichOss,
                // der Stichtag aus der Rechnung, nicht „heute".
                abbildung.Stichtag,
                (dokument.DokumentTyp ?? string.Empty).Trim(), stand,
                (typ, nummer, nr) => bekannt.TryGetValue($"{typ}|{nummer}|{nr}", out var u) ? u : null,
                null,
                id => bisher.TryGetValue(id, out var b) ? b : null);

            return await SchreibeAsync(ledger, fachlich).ConfigureAwait(false);
        }

        /// <summary>Was seit der Erfassung des Ursprungs berichtigt wurde. Ein Ausleseweg-Fehler ist im Wert, nicht geworfen.</summary>
        public static async Task<IReadOnlyDictionary<long, (decimal Netto, decimal Ust)?>> LadeBisherGemindertAsync(
            IOssLedgerRepository ledger, IEnumerable<OssTransaction> ursprung, string belegTyp, string belegNummer)
        {
            var ergebnis = new Dictionary<long, (decimal Netto, decimal Ust)?>();
            var typ = (belegTyp ?? string.Empty).Trim();
            var nummer = (belegNummer ?? string.Empty).Trim();
            foreach (var u in (ursprung ?? Array.Empty<OssTransaction>()).Where(u => u != null))
            {
                // Origins that appear more than once are evaluated once.
                if (ergebnis.ContainsKey(u.Id)) continue;
                try
                {
                    if (ledger == null) { ergebnis[u.Id] = null; continue; }
                    var zuUrsprung = await ledger.GetTransaktionenZuUrsprungAsync(u.Id).ConfigureAwait(false);
                    if (zuUrsprung == null) { ergebnis[u.Id] = null; continue; }
                    // Earlier corrections are every entry linked to the origin except the origin
                    // row and entries of the current document. The type is compared ignoring case
                    // and the number exactly, both trimmed.
                    var berichtigungen = zuUrsprung
                        .Where(t => t != null && t.Id != u.Id &&
                            !(string.Equals((t.BelegTyp ?? string.Empty).Trim(), typ, StringComparison.OrdinalIgnoreCase) &&
                              string.Equals((t.BelegNummer ?? string.Empty).Trim(), nummer, StringComparison.Ordinal)))
                        .ToList();
                    ergebnis[u.Id] = (berichtigungen.Sum(t => t.OriginalNetto), berichtigungen.Sum(t => t.OriginalUst));
                }
                catch (Exception) { ergebnis[u.Id] = null; }
            }
            return ergebnis;
        }

        /// <summary>
        /// Die berichtigte Rechnung: zuerst ueber die Dokument-Id; fehlt sie oder passt deren Nummer
        /// nicht, ueber die Rechnungsnummer.
        /// </summary>
        private static async Task<Dokument> LadeOriginalAsync(IBribeRioDatabase db,
            OssMinderungsAbbildung abbildung)
        {
            if (abbildung.BezugDokumentId is int original)
            {
                var durch = await db.Dokumente.GetDokumentByIdAsync(original).ConfigureAwait(false);
                // An id lookup is accepted only when no number is given or the loaded document's
                // number matches. Otherwise the invoice is looked up by number. With no number,
                // the result is null.
                if (durch != null && (abbildung.BezugNr is not int nr || durch.Nr == nr))
                    return durch;
            }
            return abbildung.BezugNr is int n ? await db.Dokumente.GetRechnungByNrAsync(n).ConfigureAwait(false) : null;
        }

        // ------------------------------------------------------------------

        private static Ergebnis Befund(OssPruefSchwere schwere, string code, string meldung)
            => new Ergebnis
            {
                Fachlich = new OssErfassungsErgebnis
                {
                    Befunde = new[] { new OssPruefBefund { Schwere = schwere, Code = code, Meldung = meldung } }
                }
            };

        /// <summary>
        /// Erfasst die Positionen eines steuerwirksamen Belegs mit seiner Steuerentscheidung.
        /// </summary>
        public static async Task<Ergebnis> ErfasseAsync(IBribeRioDatabase db,
            IReadOnlyList<OssBelegDaten> positionen, DocumentTaxSnapshot snapshot)
        {
            try
            {
                // The cache is read again here, so a direct caller gets the same check for
                // inactive OSS.
                var stand = OssKonfigurationsCache.Aktuell;
                if (stand is null || !stand.OssAktiv)
                    return new Ergebnis { Fachlich = new OssErfassungsErgebnis { OssAus = true } };

                var ledger = db?.OssLedger;
                if (ledger is null)
                    return new Ergebnis
                    {
                        Fehler = "Kein Zugriff auf den OSS-Ledger. Die Rechnung ist gespeichert; der Umsatz wurde nicht erfasst."
                    };

                // die Kurse gelten je Quartal des Steuerzeitpunkts.
                var quartal = OssQuartal.Fuer(snapshot?.TaxPointDate ?? DateTime.Today);

                var kurse = new Dictionary<string, OssExchangeRate>(StringComparer.OrdinalIgnoreCase);
                // A currency with no stored rate for the quarter is left out. The decision then
                // gets null for it.
                foreach (var waehrung in OssBelegErfassung.BenoetigteWaehrungen(positionen))
                {
                    var kurs = await ledger.GetWechselkursAsync(waehrung, quartal.Jahr, quartal.Quartal)
                        .ConfigureAwait(false);
                    if (kurs != null) kurse[waehrung] = kurs;
                }

                // schon erfasste Positionen vorab laden.
                var bekannt = new Dictionary<string, OssTransaction>(StringComparer.Ordinal);
                foreach (var p in (positionen ?? Array.Empty<OssBelegDaten>()).Where(p => p != null))
                {
                    var schluessel = $"{p.BelegTyp}|{p.BelegNummer}|{p.PositionNr}";
                    // Several positions with the same key are loaded only once.
                    if (bekannt.ContainsKey(schluessel)) continue;
                    var u = await ledger.GetTransaktionAsync(p.BelegTyp, p.BelegNummer, p.PositionNr)
                        .ConfigureAwait(false);
                    if (u != null) bekannt[schluessel] = u;
                }

                // nur das Fach-Urteil: kein IO, kein Speicher.
                var fachlich = OssBelegErfassung.Erfasse(positionen, snapshot, stand,
                    (typ, nummer, nr) =>
                        bekannt.TryGetValue($"{typ}|{nummer}|{nr}", out var u) ? u : null,
                    (k, _) => kurse.TryGetValue(k, out var rate) ? rate : null);

                return await SchreibeAsync(ledger, fachlich).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return new Ergebnis { Fehler = ex.GetType().Name + ": " + ex.Message };
            }
        }

        /// <summary>Der Schreibschritt: jede neue Transaktion einzeln, Doppelte zaehlen als Kollision.</summary>
        private static async Task<Ergebnis> SchreibeAsync(IOssLedgerRepository ledger,
            OssErfassungsErgebnis fachlich)
        {
            try
            {
                var geschrieben = 0;
                var schreibfehler = new List<string>();
                var kollisionen = 0;
                // Each row is added on its own, with no enclosing transaction. Rows written before
                // a failure stay, and later rows are still attempted.
                foreach (var transaktion in fachlich.Neu)
                {
                    try
                    {
                        await ledger.AddTransaktionAsync(transaktion).ConfigureAwait(false);
                        geschrieben++;
                    }
                    catch (Exception ex) when (IstDoppelt(ex))
                    {
                        // der Satz steht bereits im Verzeichnis.
                        kollisionen++;
                    }
                    catch (Exception ex)
                    {
                        // Each failed row contributes "number/position: message"; all of them are
                        // joined with " | ".
                        schreibfehler.Add($"{transaktion.BelegNummer}/{transaktion.PositionNr}: {ex.Message}");
                    }
                }

                return new Ergebnis
                {
                    Fachlich = fachlich,
                    Geschrieben = geschrieben,
                    Kollisionen = kollisionen,
                    Fehler = schreibfehler.Count == 0
                        ? null
                        : string.Join(" | ", schreibfehler)
                };
            }
            catch (Exception ex)
            {
                return new Ergebnis { Fehler = ex.GetType().Name + ": " + ex.Message };
            }
        }

        /// <summary>
        /// Eindeutigkeitsverletzung in SQL Server oder PostgREST: „existierte schon" ist erwartet.
        /// </summary>
        private static bool IstDoppelt(Exception ex)
        {
            // SQL Server is recognised by its error number. PostgREST errors are matched on the
            // message text.
            if (ex is Microsoft.Data.SqlClient.SqlException sql && DbUniqueViolation.IstSqlNummer(sql.Number))
                return true;
            // PostgREST meldet die Verletzung nur als Text.
            return DbUniqueViolation.IstPostgrest(ex.Message);
        }

        // ------------------------------------------------------------------
        // Der Teilrechnungs-Vorgang: Anzahlungen und Schlussrechnung
        // ------------------------------------------------------------------

        /// <summary>
        /// Anzahlung und Schlussrechnung brauchen den <b>Vorgang</b>, nicht nur die Rechnung: die
        /// Schlussrechnung haengt an allen Anzahlungen ihres Vorgangs, die Anzahlung an den
        /// Zahlungseingaengen des Abschlags.
        ///
        /// Der Schluessel der Anzahlung traegt die <b>Zahlung, nie den Betrag</b>.
        /// </summary>
        public static async Task<Ergebnis> ErfasseTeilrechnungAsync(IOssLedgerRepository ledger,
            IOssTeilrechnungsQuelle quelle, Dokument dokument, OssKonfigurationsStand stand)
        {
            try
            {
                if (stand is null || !stand.OssAktiv)
                    return new Ergebnis { Fachlich = new OssErfassungsErgebnis { OssAus = true } };
                if (ledger == null || quelle == null)
                    return new Ergebnis
                    {
                        Fehler = "Kein Zugriff auf den OSS-Ledger. Der Beleg ist gespeichert; Anzahlungen bzw. der Rest wurden nicht erfasst."
                    };

                var istSchluss = OssTeilrechnungErfassung.IstSchluss(dokument.DokumentTyp);

                // eine Schlussrechnung ohne Wirkung traegt nichts ein.
                if (istSchluss && !BribeRio.SharedModels.Abrechnung.AbrechnungsRechner.IstWirksam(dokument))
                    return new Ergebnis();

                var vorgang = await quelle.VorgangAsync(dokument).ConfigureAwait(false);

                // gibt es eine Schlussrechnung, wird der ganze Vorgang ueber sie erfasst.
                var schluss = istSchluss ? dokument : vorgang.Schluss;
                if (schluss != null)
                    return await ErfasseSchlussAsync(ledger, quelle, schluss, vorgang, stand)
                        .ConfigureAwait(false);

                var zahlungen = await quelle.ZahlungenAsync(new[] { dokument.ID }).ConfigureAwait(false);
                // With no final invoice there is no boundary date, so every qualifying payment is
                // considered.
                return await ErfasseAnzahlungenAsync(ledger, dokument,
                    zahlungen.TryGetValue(dokument.ID, out var z) ? z : new List<ZahlungseingangModel>(),
                    // ohne Schlussrechnung gibt es keine Grenze.
                    null, stand).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return new Ergebnis { Fehler = ex.GetType().Name + ": " + ex.Message };
            }
        }

        /// <summary>
        /// Traegt die Anzahlungen eines Abschlags je Zahlung ein. Zwei Durchgaenge: was der erste
        /// zurueckstellt, kann der zweite nachholen, sobald der erste etwas geschrieben hat.
        /// </summary>
        private static async Task<Ergebnis> ErfasseAnzahlungenAsync(IOssLedgerRepository ledger,
            Dokument abschlag, IReadOnlyList<ZahlungseingangModel> zahlungen,
            DateTime? grenze, OssKonfigurationsStand stand)
        {
            var nummer = abschlag.Nr.ToString(CultureInfo.InvariantCulture);
            // Only payments that count as receipts and have a positive id are looked up, each id
            // once.
            var ids = zahlungen.Where(OssTeilrechnungErfassung.ZaehltAlsVereinnahmung)
                .Select(z => z.Id).Where(id => id > 0).Distinct().ToList();

            var teile = new List<Ergebnis>();
            var schonDa = new List<string>();
            OssErfassungsErgebnis letzter = null;
            for (var durchgang = 0; durchgang < 2; durchgang++)
            {
                var bekannt = new Dictionary<int, OssTransaction>();
                foreach (var id in ids)
                {
                    // The payment id is the position number, so a down payment is keyed by its
                    // payment, not its amount.
                    var t = await ledger.GetTransaktionAsync("Abschlagsrechnung", nummer, id).ConfigureAwait(false);
                    if (t != null) bekannt[id] = t;
                }
                // was seit der Erfassung des Abschlags berichtigt wurde.
                var bisher = await LadeBisherGemindertAsync(ledger,
                    bekannt.Values.Where(t => !t.UrsprungTransaktionId.HasValue),
                    string.Empty, string.Empty).ConfigureAwait(false);

                var fachlich = OssTeilrechnungErfassung.ErfasseAnzahlungen(abschlag, zahlungen, stand,
                    (typ, nr, pos) =>
                        OssTeilrechnungErfassung.IstAbschlag(typ)
                        && string.Equals(nr, nummer, StringComparison.Ordinal)
                        && bekannt.TryGetValue(pos, out var t) ? t : null,
                    grenze,
                    id => bisher.TryGetValue(id, out var b) ? b : null);
                // die bereits gespeicherten Zeilen nur aus dem ersten Durchgang zaehlen.
                if (durchgang == 0) schonDa.AddRange(fachlich.BereitsErfasst);
                var teil = await SchreibeAsync(ledger, fachlich).ConfigureAwait(false);
                teile.Add(teil);
                letzter = fachlich;
                // At most two passes. A second pass runs only when the first deferred something
                // and also wrote at least one row, because only a new row can let a deferred
                // payment go through. If nothing was deferred, or nothing was written, a repeat
                // would reach the same decision.
                if (fachlich.Zurueckgestellt == 0 || teil.Geschrieben == 0) break;
            }
            // Rows written in every pass are kept, but BereitsErfasst comes only from the first
            // pass. In the second pass the first pass's own writes would show up as already
            // recorded. Findings, the NichtOssRelevant count and deferrals come from the last pass
            // only.
            return new Ergebnis
            {
                Fachlich = new OssErfassungsErgebnis
                {
                    OssAus = letzter?.OssAus ?? false,
                    Neu = teile.SelectMany(t => t.Fachlich.Neu).ToList(),
                    BereitsErfasst = schonDa,
                    NichtOssRelevant = letzter?.NichtOssRelevant ?? 0,
                    Befunde = letzter?.Befunde ?? Array.Empty<OssPruefBefund>(),
                    Zurueckgestellt = letzter?.Zurueckgestellt ?? 0
                },
                Geschrieben = teile.Sum(t => t.Geschrieben),
                Kollisionen = teile.Sum(t => t.Kollisionen),
                Fehler = Verbinde(teile.Select(t => t.Fehler))
            };
        }

        /// <summary>
        /// Die Schlussrechnung: zuerst werden die Anzahlungen vor ihrem Steuerzeitpunkt erfasst;
        /// erst wenn alle im Verzeichnis stehen, wird der Rest eingetragen.
        /// </summary>
        private static async Task<Ergebnis> ErfasseSchlussAsync(IOssLedgerRepository ledger,
            IOssTeilrechnungsQuelle quelle, Dokument schluss,
            OssTeilrechnungsVorgang vorgang, OssKonfigurationsStand stand)
        {
            var nummer = schluss.Nr.ToString(CultureInfo.InvariantCulture);

            // A preview against no down-payment entries. It settles blocking, non-OSS status and
            // the position number of the remainder before any ledger access.
            var vorab = OssTeilrechnungErfassung.BerechneRest(schluss, Array.Empty<OssTransaction>());
            if (vorab.Blockiert)
                return new Ergebnis { Fachlich = new OssErfassungsErgebnis { Befunde = vorab.Befunde } };
            if (vorab.NichtOss)
                return new Ergebnis { Fachlich = new OssErfassungsErgebnis { NichtOssRelevant = 1 } };
            // If the remainder is already in the ledger, the down payments are not checked again,
            // and it is reported only as already recorded.
            var vorhanden = await ledger.GetTransaktionAsync("Schlussrechnung", nummer, vorab.PositionNr).ConfigureAwait(false);
            if (vorhanden != null)
                return new Ergebnis
                {
                    Fachlich = new OssErfassungsErgebnis { BereitsErfasst = new[] { vorhanden.FachlicherSchluessel } }
                };

            // Grenze ist der Steuerzeitpunkt der Schlussrechnung, ersatzweise ihr Belegdatum.
            var grenze = (vorab.Entscheidung?.TaxPointDate ?? schluss.Datum).Date;
            var teile = new List<Ergebnis>();
            var eintraege = new List<OssTransaction>();
            // Abschlaege, deren Anzahlungen nicht vollstaendig im Verzeichnis stehen.
            var unvollstaendig = new List<string>();

            var zahlungenJe = await quelle.ZahlungenAsync(
                vorgang.Abschlaege.Select(a => a.ID).ToList()).ConfigureAwait(false);
            foreach (var abschlag in vorgang.Abschlaege)
            {
                var zahlungen = zahlungenJe.TryGetValue(abschlag.ID, out var liste) ? liste : new List<ZahlungseingangModel>();
                // nur Abschlaege mit einer Zahlung vor der Grenze.
                if (!zahlungen.Any(z => OssTeilrechnungErfassung.ZaehltAlsVereinnahmung(z)
                    && z.Zahlungsdatum.Date < grenze))
                    continue;

                var run = await ErfasseAnzahlungenAsync(ledger, abschlag, zahlungen, grenze, stand)
                    .ConfigureAwait(false);
                teile.Add(run);

                // fehlt ein Eintrag einer vorliegenden Zahlung im Verzeichnis,
                // kann der Rest nicht eingetragen werden.
                var sicht = OssTeilrechnungErfassung.TeileAuf(abschlag, zahlungen, grenze);
                var kennung = $"{"Abschlagsrechnung"} {abschlag.Nr}";
                if (sicht.Blockiert || sicht.NichtOss)
                {
                    unvollstaendig.Add(kennung);
                    continue;
                }
                var abschlagNummer = abschlag.Nr.ToString(CultureInfo.InvariantCulture);
                foreach (var zeile in sicht.Zeilen.Where(z => z.Netto != decimal.Zero || z.Ust != decimal.Zero))
                {
                    var eintrag = await ledger.GetTransaktionAsync("Abschlagsrechnung", abschlagNummer,
                        zeile.Zahlung.Id).ConfigureAwait(false);
                    // The first missing entry marks this down-payment invoice as incomplete and
                    // stops checking its other lines. Its label can still appear more than once in
                    // the list, which Distinct removes when the message is built.
                    if (eintrag == null) { unvollstaendig.Add(kennung); break; }
                    eintraege.Add(eintrag);
                }
            }

            // One incomplete down-payment invoice blocks the remainder of the final invoice.
            // Down-payment rows written earlier in this call stay in the ledger; the result
            // returns them together with the mandatory finding.
            if (unvollstaendig.Count > 0)
            {
                // Der Eintrag unterbleibt; die Teileintraege, falls vorhanden, liegen bereits im Verzeichnis.
                teile.Add(Befund(OssPruefSchwere.Fehler, CodeAnzahlungenUnvollstaendig,
                    "Schlussrechnung " + nummer + ": Die Anzahlungen von " +
                    string.Join(", ", unvollstaendig.Distinct()) +
                    " stehen nicht vollstaendig im OSS-Verzeichnis (siehe die uebrigen Befunde). " +
                    "Der Rest der Schlussrechnung wurde deshalb nicht erfasst."));
                return Verbinde(teile);
            }

            // The remainder is computed against entries read back from the ledger after the
            // down-payment writes, not against the rows just built in memory.
            var fachlich = OssTeilrechnungErfassung.ErfasseSchluss(schluss, eintraege, stand, null);
            teile.Add(await SchreibeAsync(ledger, fachlich).ConfigureAwait(false));
            return Verbinde(teile);
        }

        /// <summary>
        /// Die Läufe eines Belegs zu <b>einem</b> Ergebnis: Neueintraege, Befunde und Zaehler werden
        /// zusammengefasst; OSS gilt nur als aus, wenn alle Laeufe das melden.
        /// </summary>
        private static Ergebnis Verbinde(IReadOnlyList<Ergebnis> teile)
            => new Ergebnis
            {
                Fachlich = new OssErfassungsErgebnis
                {
                    OssAus = teile.Count > 0 && teile.All(t => t.Fachlich.OssAus),
                    Neu = teile.SelectMany(t => t.Fachlich.Neu).ToList(),
                    BereitsErfasst = teile.SelectMany(t => t.Fachlich.BereitsErfasst).ToList(),
                    NichtOssRelevant = teile.Sum(t => t.Fachlich.NichtOssRelevant),
                    Befunde = teile.SelectMany(t => t.Fachlich.Befunde).ToList(),
                    Zurueckgestellt = teile.Sum(t => t.Fachlich.Zurueckgestellt)
                },
                Geschrieben = teile.Sum(t => t.Geschrieben),
                Kollisionen = teile.Sum(t => t.Kollisionen),
                Fehler = Verbinde(teile.Select(t => t.Fehler))
            };

        private static string Verbinde(IEnumerable<string> fehler)
        {
            var liste = fehler.Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
            // Null when no run has a non-blank error, so Erfolgreich stays true.
            return liste.Count == 0 ? null : string.Join(" | ", liste);
        }

        /// <summary>
        /// Resultat des Anschlusses.
        /// </summary>
        public sealed class Ergebnis
        {
            /// <summary>Die Fachentscheidung.</summary>
            public OssErfassungsErgebnis Fachlich { get; init; } = new OssErfassungsErgebnis();
            public int Geschrieben { get; init; }
            public int Kollisionen { get; init; }
            public string Fehler { get; init; }
            /// <summary>
            /// Findings do not affect success; only Fehler does.
            /// </summary>
            public bool Erfolgreich => Fehler == null;
            public string Bilanz => Fehler == null
                ? $"{Fachlich.Bilanz} Geschrieben: {Geschrieben}."
                : "OSS-Erfassung fehlgeschlagen: " + Fehler;
        }
    }
}
