using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Tax;

namespace BribeRio.Database;

/// <summary>
/// Erfasst Umsaetze aus gebuchten Belegen im OSS-Ledger. Reihenfolge: gespeicherte Rechnung zuerst
/// (das uebernimmt der Aufrufer), dann der Umsatz. Faellt die Erfassung aus, bleibt die Rechnung
/// unberuehrt und gueltig -- die Steuereintraege werden nie im selben Schritt geschrieben.
/// </summary>
public static class OssBelegErfassungsDienst
{
    /* Korrekturbelege mindern den OSS-Umsatz des Ursprungszeitraums. Bis die Berichtigung
       angeschlossen ist, wird der Vorgang sichtbar gemacht -- niemals still als positiver
       Umsatz verbucht.
    */
    public const string CodeKorrekturNichtAngeschlossen = "OSS_KORREKTUR_NICHT_ANGESCHLOSSEN";
    /// <summary>
    /// These codes are part of the result and may be matched by callers, so changing a string
    /// changes what they detect.
    /// </summary>
    public const string CodeKeineBerechnung             = "OSS_LEDGER_NO_CALCULATION";
    public const string CodeKeineIdentitaet             = "OSS_LEDGER_NO_IDENTITY";
    public const string CodeFremderMandant              = "OSS_LEDGER_WRONG_TENANT";
    public const string CodeSatzWiderspruch             = "OSS_LEDGER_RATE_MISMATCH";

    /// <summary>
    /// Erfasst aus einem gebuchten Dokument. Mandant, Nummer und Berechnung kommen aus dem Dokument
    /// selbst -- der Aufrufer kann sie nicht falsch nachreichen. Laeuft die Erfassung erneut,
    /// ist <c>BereitsErfasst</c> die Antwort; eine doppelte Zeile gibt es nie.
    /// </summary>
    public static async Task<Ergebnis> ErfasseDokumentAsync(IBribeRioDatabase db, Dokument dokument)
    {
        try
        {
            // A missing configuration, disabled OSS or a null document all report OssAus rather
            // than an error, so the caller's booking path goes on.
            var stand = OssKonfigurationsCache.Aktuell;
            if (stand is null || !stand.OssAktiv || dokument is null)
            {
                return new Ergebnis { Fachlich = new OssErfassungsErgebnis { OssAus = true } };
            }

            // The cache holds one tenant at a time; a document from another FirmaID is blocked so
            // it is never classified with the wrong tenant's settings.
            if (OssKonfigurationsCache.GeladeneFirmaId != dokument.FirmaID)
            {
                return OssBelegErfassungsDienst.Befund(
                    OssPruefSchwere.Blockierend, CodeFremderMandant,
                    "Die OSS-Konfiguration gehoert zu einem anderen Mandanten als der Beleg. " +
                    "Der Umsatz wurde nicht erfasst.");
            }

            // Both the ID and the number must be positive, because the number becomes part of the
            // ledger key type|number|position used for duplicate detection.
            if (dokument.ID <= 0 || dokument.Nr <= 0)
            {
                return OssBelegErfassungsDienst.Befund(
                    OssPruefSchwere.Blockierend, CodeKeineIdentitaet,
                    "Der Beleg hat keine Nummer. Ohne sie laesst sich der Umsatz nicht eindeutig erfassen.");
            }

            var dokumentTyp = dokument.DokumentTyp;

            /* Korrekturbelege mindern den OSS-Umsatz des Ursprungszeitraums. Die Berichtigung des
               Ursprungszeitraums ist noch nicht angeschlossen; bis sie das ist, wird der Vorgang
               sichtbar gemacht -- niemals still als positiver Umsatz verbucht.
            */
            if (OssBelegPositionen.IstMindernd(dokumentTyp))
            {
                return OssBelegErfassungsDienst.Befund(
                    OssPruefSchwere.Warnung, CodeKorrekturNichtAngeschlossen,
                    $"{dokumentTyp} {dokument.Nr} mindert den OSS-Umsatz. Die Berichtigung " +
                    "des Ursprungszeitraums ist noch nicht angeschlossen -- der Vorgang muss " +
                    "vorerst von Hand beruecksichtigt werden.");
            }

            /* Nur steuerwirksame Belegarten erzeugen Umsaetze; alle anderen werden ohne Befund
               uebergangen.
            */
            if (!OssBelegPositionen.IstSteuerwirksam(dokumentTyp))
            {
                // An empty result: no OssAus flag, no findings and nothing written.
                return new Ergebnis();
            }

            var eigeneFirma = dokument.FirmaID;
            var eigenerTyp = dokumentTyp;
            // Invariant culture keeps the ledger key the same on every locale, e.g. 10234 stays
            // "10234" with no group separator.
            var eigeneNummer = dokument.Nr.ToString(System.Globalization.CultureInfo.InvariantCulture);
            /* Was als Belegrechnung gespeichert ist, ist die tragfaehige Wahrheit. Den Umsatz nimmt
               die Erfassung nur aus dieser Zusammenstellung.
            */
            var abbildung = OssBelegPositionen.Aus(
                eigeneFirma, eigenerTyp, eigeneNummer,
                dokument.Datum,
                dokument.ID,
                dokument.CalculationSnapshot,
                "EUR",
                dokument.AngelegtVon,
                kernbereichAusSnapshot: true);

            // Any finding from building the positions stops the recording before the ledger is
            // read or written.
            if (abbildung.Befunde.Count > 0)
            {
                return new Ergebnis
                {
                    Fachlich = new OssErfassungsErgebnis { Befunde = abbildung.Befunde }
                };
            }

            if (abbildung.Positionen.Count == 0)
            {
                return OssBelegErfassungsDienst.Befund(
                    OssPruefSchwere.Blockierend, CodeKeineBerechnung,
                    $"{dokumentTyp} {dokument.Nr} traegt keine gespeicherte Belegrechnung. " +
                    "Der Umsatz wurde nicht erfasst.");
            }

            /* Der gespeicherte Steuersatz muss zur gespeicherten Berechnung passen. Weist die
               Rechnung einen anderen Satz aus, ist die Meldezeile sonst falsch. Der Satz kommt
               aus der Entscheidung; die Berechnung wird nur dagegen gehalten.
            */
            var snapshot = TaxDecisionSnapshotMapper.Deserialize(dokument.SteuerentscheidungSnapshotJson);
            if (snapshot is not null)
            {
                // The check only runs when a tax snapshot exists. The first breakdown with a
                // nonzero net or VAT amount is taken as the invoice rate; zero lines are skipped.
                // If none qualifies, the rate is 0 and any nonzero decision rate blocks.
                var berechneterSatz = dokument.CalculationSnapshot!.TaxBreakdown
                    .Where(b => b is not null && (b.TotalNetAmount != 0m || b.TotalVatAmount != 0m))
                    .Select(b => b.TaxRate)
                    .FirstOrDefault();
                // Both sides are rounded to two places, so 19.004 and 19.0 count as equal while
                // 19.0 and 7.0 block.
                if (decimal.Round(berechneterSatz, 2) != decimal.Round((decimal)snapshot.MwStSatz, 2))
                {
                    return OssBelegErfassungsDienst.Befund(
                        OssPruefSchwere.Blockierend, CodeSatzWiderspruch,
                        $"{dokumentTyp} {dokument.Nr}: Die Rechnung weist {berechneterSatz:0.##} % aus, " +
                        $"die Steuerentscheidung {snapshot.MwStSatz:0.##} %. Der Umsatz wurde " +
                        "nicht erfasst, weil die Meldezeile sonst einen Steuerbetrag truege, " +
                        "der nicht zu ihrem Satz passt.");
                }
            }

            /* Collect&Remit-Marktplatz: Anders als der Satzwiderspruch blockiert ein Befund hier
               NICHT -- die Erfassung laeuft weiter, der Befund wird als Warnung an das Ergebnis
               gehaengt. Das Urteil kommt aus MarktplatzSteuerRegel.
            */
            var marktplatzBefund = PruefeMarktplatzBetrag(snapshot, dokument);

            // The marketplace check runs before the write but only adds a warning afterwards; it
            // never stops the ledger write.
            var ergebnis = await ErfasseAsync(db, abbildung.Positionen, snapshot).ConfigureAwait(false);
            if (marktplatzBefund is null)
            {
                return ergebnis;
            }

            // The counts and the error are copied unchanged and only the marketplace warning is
            // added after the existing findings.
            return new Ergebnis
            {
                Fachlich = new OssErfassungsErgebnis
                {
                    OssAus = ergebnis.Fachlich.OssAus,
                    Neu = ergebnis.Fachlich.Neu,
                    BereitsErfasst = ergebnis.Fachlich.BereitsErfasst,
                    NichtOssRelevant = ergebnis.Fachlich.NichtOssRelevant,
                    Befunde = ergebnis.Fachlich.Befunde.Concat([marktplatzBefund]).ToList()
                },
                Geschrieben = ergebnis.Geschrieben,
                Kollisionen = ergebnis.Kollisionen,
                Fehler = ergebnis.Fehler
            };
        }
        catch (Exception ex)
        {
            // Any exception becomes error text and is never rethrown, so an already saved invoice
            // is never undone by a failure here.
            return new Ergebnis { Fehler = $"{ex.GetType().Name}: {ex.Message}" };
        }
    }

    /// <summary>
    /// Collect&amp;Remit-Marktplatz-Hinweis aus der gespeicherten Steuerentscheidung. Fehlen die
    /// Angaben oder ist alles konsistent, liefert <c>null</c>. Sonst ein nicht blockierender
    /// Befund. Das Urteil selbst kommt aus <see cref="MarktplatzSteuerRegel"/>.
    /// </summary>
    private static OssPruefBefund? PruefeMarktplatzBetrag(DocumentTaxSnapshot? snapshot, Dokument dokument)
    {
        if (snapshot is null || !snapshot.HatMarktplatzangaben)
        {
            return null;
        }
        if (!snapshot.MarktplatzCollectAndRemit)
        {
            return null;
        }

        // The CalculationSnapshot Mwst value is passed on as the amount to judge; without it no
        // finding is made.
        var netto = dokument.CalculationSnapshot?.Mwst;
        if (netto is null)
        {
            return null;
        }

        var bewertung = MarktplatzSteuerRegel.Bewerte(new MarktplatzSteuerInfo
        {
            Marktplatz = snapshot.MarktplatzName ?? "Marktplatz",
            CollectAndRemit = snapshot.MarktplatzCollectAndRemit,
            EinbehalteneSteuer = snapshot.MarktplatzEinbehalteneSteuer ?? 0m,
            Waehrung = snapshot.MarktplatzWaehrung,
            SteuerReferenz = snapshot.MarktplatzSteuerReferenz,
            LieferLandIso2 = snapshot.MarktplatzLieferlandIso2,
            ArtikelStandortIso2 = snapshot.MarktplatzArtikelstandortIso2,
            SteuerArt = snapshot.MarktplatzSteuerArt,
            AngabenWiderspruechlich = snapshot.MarktplatzAngabenWiderspruechlich
        }, netto.Value);

        // Only findings that need review and have a non-blank note become warnings.
        if (!bewertung.RequiresReview || string.IsNullOrWhiteSpace(bewertung.Hinweis))
        {
            return null;
        }

        return new OssPruefBefund
        {
            Schwere = OssPruefSchwere.Warnung,
            Code = bewertung.Code,
            Meldung = $"{dokument.DokumentTyp} {dokument.Nr}: {bewertung.Hinweis}"
        };
    }

    private static Ergebnis Befund(OssPruefSchwere schwere, string code, string meldung) => new()
    {
        Fachlich = new OssErfassungsErgebnis
        {
            Befunde = [new OssPruefBefund { Schwere = schwere, Code = code, Meldung = meldung }]
        }
    };

    /// <summary>
    /// Erfasst Positionen, die bereits klassifiziert sind, gegen den Ledger. Der Aufrufer haelt die
    /// Rechnung bereits fest; der Ledger bekommt nur Umsaetze aus gueltigen Steuerentscheidungen.
    /// </summary>
    public static async Task<Ergebnis> ErfasseAsync(IBribeRioDatabase db, IReadOnlyList<OssBelegDaten> positionen,
        DocumentTaxSnapshot? snapshot)
    {
        try
        {
            // The configuration is read again here because this method is public and can be called
            // without going through ErfasseDokumentAsync.
            var stand = OssKonfigurationsCache.Aktuell;
            if (stand is null || !stand.OssAktiv)
            {
                return new Ergebnis { Fachlich = new OssErfassungsErgebnis { OssAus = true } };
            }

            var ledger = db?.OssLedger;
            if (ledger is null)
            {
                return new Ergebnis
                {
                    Fehler = "Kein Zugriff auf den OSS-Ledger. Die Rechnung ist gespeichert; der Umsatz wurde nicht erfasst."
                };
            }

            /* Kurse fuer alle Waehrungen der Rechnung holen, nicht nur die Firmenwaehrung --
               Waehrung fuer Waehrung gelesen.
            */
            var quartal = OssQuartal.Fuer(snapshot?.TaxPointDate ?? DateTime.Today);
            var kurse = new Dictionary<string, OssExchangeRate>(StringComparer.OrdinalIgnoreCase);
            foreach (var waehrung in OssBelegErfassung.BenoetigteWaehrungen(positionen))
            {
                var kurs = await ledger
                    .GetWechselkursAsync(waehrung, quartal.Jahr, quartal.Quartal)
                    .ConfigureAwait(false);
                if (kurs is not null)
                {
                    kurse[waehrung] = kurs;
                }
            }
            // Existing transactions are loaded first so Erfasse can mark positions as already
            // recorded; the key includes the position number, so each position is checked on its
            // own.
            var bekannt = new Dictionary<string, OssTransaction>(StringComparer.Ordinal);
            foreach (var position in positionen ?? [])
            {
                if (position is null) { continue; }
                var schluessel = $"{position.BelegTyp}|{position.BelegNummer}|{position.PositionNr}";
                // The same position appearing twice is looked up only once.
                if (bekannt.ContainsKey(schluessel)) { continue; }
                var vorhanden = await ledger
                    .GetTransaktionAsync(position.BelegTyp, position.BelegNummer, position.PositionNr)
                    .ConfigureAwait(false);
                if (vorhanden is not null) { bekannt[schluessel] = vorhanden; }
            }

            // The rate lookup ignores its second argument, so only the currency code selects the
            // rate.
            var fachlich = OssBelegErfassung.Erfasse(
                positionen,
                snapshot,
                stand,
                (typ, nummer, nr) => bekannt.TryGetValue($"{typ}|{nummer}|{nr}", out var t) ? t : null,
                (n, _) => kurse.TryGetValue(n, out var k) ? k : null);

            /* Schreiben Position fuer Position. Ein doppelter Schluessel zaehlt als Kollision,
               andere Fehler werden gesammelt; die uebrigen Positionen werden trotzdem geschrieben.
            */
            var geschrieben = 0;
            var schreibfehler = new List<string>();
            var kollisionen = 0;
            // Each write is separate, so a failure partway leaves the earlier rows in place;
            // running again counts them as collisions or as already recorded.
            foreach (var transaktion in fachlich.Neu)
            {
                try
                {
                    await ledger.AddTransaktionAsync(transaktion).ConfigureAwait(false);
                    geschrieben++;
                }
                catch (Exception ex) when (IstDoppelt(ex))
                {
                    kollisionen++;
                }
                catch (Exception ex)
                {
                    schreibfehler.Add($"{transaktion.BelegNummer}/{transaktion.PositionNr}: {ex.Message}");
                }
            }

            return new Ergebnis
            {
                Fachlich = fachlich,
                Geschrieben = geschrieben,
                Kollisionen = kollisionen,
                Fehler = schreibfehler.Count == 0 ? null : string.Join(" | ", schreibfehler)
            };
        }
        catch (Exception ex)
        {
            return new Ergebnis { Fehler = $"{ex.GetType().Name}: {ex.Message}" };
        }
    }

    /// <summary>
    /// Doppelter Schluessel im Ledger? Er wird als Kollision gezaehlt, nicht als Fehler.
    /// </summary>
    private static bool IstDoppelt(Exception ex)
    {
        // SQL Server errors are recognised by their number; any other exception is judged only by
        // its message text, as Postgrest reports.
        if (ex is Microsoft.Data.SqlClient.SqlException sql && DbUniqueViolation.IstSqlNummer(sql.Number))
        {
            return true;
        }
        return DbUniqueViolation.IstPostgrest(ex.Message);
    }

    public sealed class Ergebnis
    {
        public OssErfassungsErgebnis Fachlich { get; init; } = new();

        public int Geschrieben { get; init; }

        public int Kollisionen { get; init; }

        /* Fehlertext; null, wenn die Erfassung ohne Fehler lief. */
        public string? Fehler { get; init; }

        /// <summary>
        /// A collision does not make the run fail; only collected error text does.
        /// </summary>
        public bool Erfolgreich => Fehler is null;

        public string Bilanz => Fehler is null
            ? $"{Fachlich.Bilanz} Geschrieben: {Geschrieben}."
            : "OSS-Erfassung fehlgeschlagen: " + Fehler;
    }
}
