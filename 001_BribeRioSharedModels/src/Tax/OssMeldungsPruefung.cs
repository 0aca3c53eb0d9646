/*
 * Checks a stored OSS return against its data rows and context before release and export, and
 * returns every finding in one OssPruefErgebnis instead of stopping at the first problem. Pruefe
 * runs in a fixed order: registration, stale copy against the register, open quarter,
 * completeness, nil return, row limit, rule version, excluded transactions, then per-row checks
 * and finally the header total. Whether a finding is an error or only a warning often depends on
 * one flag taken from OssMeldungsWorkflow: while the return may still be rebuilt, problems block
 * it; once it has been submitted, they become warnings. PruefeVollstaendigkeit, PruefeBerichtigung
 * and Nummern are helpers that add findings to the same list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Vollstaendigkeitspruefung und Freigabe-Sperre fuer eine OSS-Meldung.
    ///
    /// Feldangaben koennen fehlen, Rundungen verschieben die Summe um einzelne Cent. Wer so meldet, zahlt — und der
    /// Bescheid wird an den Mandanten gerichtet. Diese Pruefung ist die Masche vor der Abgabe.
    /// </summary>
    public static class OssMeldungsPruefung
    {
        /// <summary>Rechnerische Toleranz: Rundung je Position mal der Positionszahl. Eine Abweichung, die
        /// sich mit nichts ausser der Rundung erklaeren laesst, ist kein Fehler.</summary>
        public static readonly decimal RundungsToleranz = 0.05m;

        /// <summary>
        /// Pruefe compares the row count with this limit and reports OSS_RETURN_TOO_MANY_ROWS only
        /// when the count is strictly greater, so exactly 6000 rows pass.
        /// </summary>
        public const int MaxDatenzeilen = 6000;

        /// <summary>Code fuer eine gespeicherte Meldung, die nicht mehr dem Verzeichnis entspricht.
        /// Als Konstante, damit der Viewer und ein spaeterer Freigabe-Schritt dieselbe Zeichenkette ueber
        /// <see cref="Pruefe"/> erhalten.</summary>
        public const string CodeVeraltet = "OSS_RETURN_STALE";

        /// <summary>Wie <see cref="CodeVeraltet"/>, aber der Bestand hat sich nach der Uebermittlung geaendert —
        /// mit §18j UStG ist die bereits abgegebene Meldung dann nicht zu ersetzen, eine Warnung genuegt.</summary>
        public const string CodeNachUebermittlungGeaendert = "OSS_RETURN_CHANGED_AFTER_SUBMISSION";

        /// <summary>
        /// Reported only while the return can still be rebuilt and the given reference date is not
        /// after the last day of the quarter.
        /// </summary>
        public const string CodeZeitraumOffen = "OSS_RETURN_PERIOD_OPEN";

        /// <summary>
        /// Error before submission and warning after it, depending on the flag passed to
        /// PruefeVollstaendigkeit.
        /// </summary>
        public const string CodeVollstaendigkeitUngeprueft = "OSS_RETURN_COMPLETENESS_UNCHECKED";

        /// <summary>
        /// Same error-or-warning split as the unchecked case; the text also names up to ten of the
        /// affected documents.
        /// </summary>
        public const string CodeBelegeFehlen = "OSS_RETURN_DOCUMENTS_MISSING";

        /// <summary>
        /// Always a warning, whatever the status, because these documents only possibly reduce a
        /// reported sale.
        /// </summary>
        public const string CodeMinderungenFehlen = "OSS_RETURN_CORRECTIONS_MISSING";

        /// <summary>
        /// Always a warning; these foreign documents still need a decision on whether they must be
        /// reported.
        /// </summary>
        public const string CodeBelegeUnklar = "OSS_RETURN_DOCUMENTS_UNCLEAR";

        /// <summary>Hoechstzahl der Belegnummern, die ein Befund einzeln auffuehrt.</summary>
        private const int BelegeImBefund = 10;

        /// <summary>
        /// Every optional argument switches off its own check when null: no registration counts as
        /// not registered, whereas a null register comparison, reference date or completeness
        /// result simply skips that check. Only the registration therefore yields a finding when it
        /// is missing.
        /// </summary>
        public static OssPruefErgebnis Pruefe(
            OssReturn meldung,
            IReadOnlyList<OssReturnLine> zeilen,
            IReadOnlyList<OssAusgeschlosseneTransaktion>? ausgeschlossen = null,
            OssRegistration? registrierung = null,
            OssMeldungsAbgleich? abgleich = null,
            DateTime? stichtag = null,
            OssVollstaendigkeit? vollstaendigkeit = null)
        {
            var befunde = new List<OssPruefBefund>();
            // A null row list is treated as empty, so the row loop adds nothing and the row total
            // becomes 0.00.
            var datenzeilen = zeilen ?? Array.Empty<OssReturnLine>();
            // Aktuell maps an empty or unknown status to Entwurf, so such a return counts as still
            // rebuildable and gets the stricter error findings.
            var neuAggregierbar = OssMeldungsWorkflow.DarfNeuAggregieren(OssMeldungsWorkflow.Aktuell(meldung));

            // Teilnahme. Ohne Registrierung oder nach Abmeldung ist eine OSS-Meldung ausgeschlossen (§18j Abs. 1
            // UStG). Fehlt der Datensatz, bricht die Pruefung hier NICHT ab: die uebrigen Befunde muessen auch dann
            // erscheinen, wenn die Teilnahme selbst erst eingerichtet wird.
            if (registrierung is null || registrierung.Status == OssRegistrationStatus.NotRegistered)
            {
                befunde.Add(Fehler("OSS_RETURN_NO_REGISTRATION",
                    "Fuer diesen Mandanten ist keine OSS-Teilnahme hinterlegt. Ohne wirksame Teilnahme kann keine OSS-Erklaerung abgegeben werden."));
            }

            // Veraltetes Exemplar. Ob die gespeicherten Zahlen noch zum Verzeichnis passen, ergibt der Abgleich.
            // Vor der Uebermittlung ist eine abweichende Meldung ein Fehler -> Neuaufbau noetig. Nach der Abgabe bleibt
            // die uebermittelte Meldung maßgeblich (§18j UStG), die Aenderung ist aber zu erklaeren — das ist
            // eine Warnung, kein Neuaufbau.
            if (abgleich is not null && !abgleich.IstAktuell)
            {
                var beschreibung = $"Umsaetze gespeichert {abgleich.UmsaetzeGespeichert}, im Verzeichnis jetzt {abgleich.UmsaetzeAktuell}; " +
                    $"Steuer gespeichert {abgleich.SteuerGespeichert:N2} EUR, jetzt {abgleich.SteuerAktuell:N2} EUR; " +
                    $"nicht enthaltene Umsaetze gespeichert {abgleich.AusgeschlossenGespeichert}, jetzt {abgleich.AusgeschlossenAktuell}.";
                // The same deviation gives an error with CodeVeraltet while the return may still
                // be rebuilt, but a warning with CodeNachUebermittlungGeaendert once it is past
                // that point.
                befunde.Add(neuAggregierbar
                    ? Fehler(CodeVeraltet,
                        $"Die gespeicherte Meldung entspricht nicht mehr dem OSS-Verzeichnis dieses Quartals ({beschreibung}) " +
                        "Sie wird weder freigegeben noch exportiert, bis sie neu erzeugt ist.")
                    : Warnung(CodeNachUebermittlungGeaendert,
                        $"Nach der Uebermittlung hat sich das OSS-Verzeichnis dieses Quartals geaendert ({beschreibung}) " +
                        $"Die abgegebene Meldung bleibt unveraendert; die Abweichung ist ueber eine Berichtigung in einer spaeteren Meldung zu erklaeren."));
            }

            // Ein noch laufendes Quartal ist nur ein Zwischenstand.
            if (stichtag.HasValue && neuAggregierbar)
            {
                // Only a quarter from 1 to 4 and a positive year are turned into an OssQuartal;
                // any other values skip the open-period check without a finding.
                if (meldung.Quartal is >= 1 and <= 4 && meldung.Jahr > 0)
                {
                    var quartalsende = new OssQuartal(meldung.Jahr, meldung.Quartal).Ende.Date;
                    // Only dates are compared, so a reference date on the last day of the quarter
                    // still counts as open.
                    if (stichtag.Value.Date <= quartalsende)
                    {
                        befunde.Add(Fehler(CodeZeitraumOffen,
                            $"Das Quartal Q{meldung.Quartal}/{meldung.Jahr} endet erst am {quartalsende:dd.MM.yyyy}. " +
                            "Bis dahin ist die Meldung ein Zwischenstand und wird weder freigegeben noch exportiert."));
                    }
                }
            }

            if (vollstaendigkeit is not null)
            {
                // The same rebuild flag is passed on here, so completeness gaps block only returns
                // that have not yet been submitted.
                PruefeVollstaendigkeit(vollstaendigkeit, neuAggregierbar, meldung, befunde);
            }

            if (meldung.IstNullmeldung)
            {
                // Only a note: a quarter without sales still needs a nil return, so this finding
                // does not block anything.
                befunde.Add(new OssPruefBefund
                {
                    Schwere = OssPruefSchwere.Hinweis, Code = "OSS_RETURN_NIL",
                    Meldung = $"Im Zeitraum Q{meldung.Quartal}/{meldung.Jahr} sind keine OSS-Umsaetze erfasst. " +
                              $"Es ist trotzdem eine Nullmeldung abzugeben.",
                });
            }

            if (datenzeilen.Count > MaxDatenzeilen)
            {
                befunde.Add(Fehler("OSS_RETURN_TOO_MANY_ROWS", $"Die Meldung hat {datenzeilen.Count} Datenzeilen. Die BOP-Schnittstelle erlaubt " +
                    $"hoechstens {MaxDatenzeilen}."));
            }

            // Ohne Regelversion lassen sich Summen, Land und Satz nicht anhand des Regelwerks nachrechnen —
            // also nicht belegen. Export und Freigabe muessen vorher ablehnen; das zu erzwingen ist Aufruferpflicht
            // (docs/tax/oss/oss-vida-roadmap.md, Abschnitt 5), nicht die der Pruefung.
            if (string.IsNullOrWhiteSpace(meldung.RegelVersion))
            {
                // A missing rule version is always an error. The expiry check in the else branch
                // runs only when a version is present and the quarter is valid.
                befunde.Add(Fehler("OSS_RETURN_NO_RULE_VERSION",
                    $"Der Meldung {meldung.Jahr}/Q{meldung.Quartal} ist keine Regelversion zugeordnet. Damit ist nicht " +
                    "rekonstruierbar, nach welchem Regelwerk sie gerechnet wurde -- sie wird nicht exportiert. Ist der " +
                    "Zeitraum von keiner hinterlegten Regelversion abgedeckt, muss diese zuerst geprueft und eingetragen " +
                    "werden (docs/tax/oss/oss-vida-roadmap.md, Abschnitt 5)."));
            }
            else if (meldung.Quartal is >= 1 and <= 4 && meldung.Jahr > 0)
            {
                // Deckt keine Regelversion den Tag nach dem Quartalsende ab, waere die naechste Meldung nicht exportierbar.
                var erstmalsOhne = new OssQuartal(meldung.Jahr, meldung.Quartal).Ende.AddDays(1);
                // Looks up the rule version for the first day after the quarter; a null result
                // means the next quarter has no covering version, which this return only reports
                // as a warning.
                if (TaxRuleVersion.GueltigAm(erstmalsOhne) is null)
                {
                    befunde.Add(Warnung(
                        "OSS_RETURN_RULE_VERSION_EXPIRING",
                        $"Ab dem {erstmalsOhne:dd.MM.yyyy} ist keine geprüfte Regelversion mehr hinterlegt. Diese Meldung ist davon nicht " +
                        "betroffen; die naechste waere ohne Regelversion nicht exportierbar. Vorgehen: " +
                        "docs/tax/oss/oss-vida-roadmap.md, Abschnitt 5."));
                }
            }

            // Each excluded transaction becomes its own finding. The code
            // OSS_RETURN_TX_UNDER_REVIEW gives a warning, and any other code gives only a note.
            foreach (var x in ausgeschlossen ?? Array.Empty<OssAusgeschlosseneTransaktion>())
            {
                befunde.Add(new OssPruefBefund
                {
                    Schwere = x.Code == "OSS_RETURN_TX_UNDER_REVIEW" ? OssPruefSchwere.Warnung : OssPruefSchwere.Hinweis,
                    Code = x.Code,
                    Meldung = $"Beleg {x.BelegNummer}: {x.Grund}",
                });
            }

            foreach (var z in datenzeilen)
            {
                // Every row finding carries this consumption country, so callers can group the
                // findings by country.
                var land = z.VerbrauchslandBop;

                // Der Verbrauchsmitgliedstaat muss ein zulaessiger BOP-Code sein.
                if (!BopCountryCode.IstZulaessig(land))
                {
                    befunde.Add(Fehler("OSS_RETURN_INVALID_COUNTRY",
                        $"\"{land}\" ist kein zulaessiger Verbrauchsmitgliedstaat der BOP-Schnittstelle. Griechenland ist \"EL\", " +
                        $"Nordirland \"XI\".", land));
                }

                // Catches values outside the OssSatzart enum as well as 0, which is rejected even
                // when the enum defines it.
                if (!Enum.IsDefined(typeof(OssSatzart), z.Satzart) || z.Satzart == 0)
                {
                    befunde.Add(Fehler("OSS_RETURN_INVALID_RECORD_TYPE", $"Satzart {z.Satzart} ist nicht zulaessig.", land));
                }

                // Correction rows of record type 6 get only their own checks. The continue skips
                // the dispatch, rate, base and tax checks below, which are meant for sales rows.
                if (z.Satzart == 6)
                {
                    PruefeBerichtigung(z, befunde, land);
                    continue;
                }

                // Record type 5 requires a dispatch country; an empty or whitespace value is an
                // error.
                if (z.Satzart == 5 && string.IsNullOrWhiteSpace(z.AbgangslandBop))
                {
                    befunde.Add(Fehler("OSS_RETURN_MISSING_DISPATCH_COUNTRY",
                        "Satzart 5 (Warenlieferung aus einem anderen Mitgliedstaat) verlangt das Land des Beginns der Befoerderung.", land));
                }

                // A dispatch country that is given must be a valid code for any record type, not
                // only for type 5.
                if (!string.IsNullOrWhiteSpace(z.AbgangslandBop) && !BopCountryCode.IstZulaessig(z.AbgangslandBop))
                {
                    befunde.Add(Fehler("OSS_RETURN_INVALID_DISPATCH_COUNTRY",
                        $"\"{z.AbgangslandBop}\" ist kein zulaessiger Laendercode fuer das Abgangsland.", land));
                }

                // The rate type is compared as text regardless of case, so "unknown" is also
                // caught.
                if (string.Equals(z.VatSatzart, "Unknown", StringComparison.OrdinalIgnoreCase))
                {
                    befunde.Add(Fehler("OSS_RETURN_UNKNOWN_RATE_TYPE", $"Die Satzart des Steuersatzes ist fuer {land} nicht bestimmt.", land));
                }

                // A rate of zero or less is an error. Only a positive rate is then tested for
                // precision, for example 19.5 passes and 19.555 fails.
                if (z.VatSatz <= 0m)
                {
                    befunde.Add(Fehler("OSS_RETURN_INVALID_RATE", $"Steuersatz {z.VatSatz} fuer {land} ist nicht plausibel.", land));
                }
                else if (decimal.Round(z.VatSatz, 2) != z.VatSatz)
                {
                    befunde.Add(Fehler("OSS_RETURN_RATE_PRECISION", $"Steuersatz {z.VatSatz} fuer {land} hat mehr als zwei Nachkommastellen.", land));
                }

                if (z.BemessungsgrundlageEur < 0m)
                {
                    // A negative base is only a warning; the text points to record type 6 for
                    // reductions.
                    befunde.Add(Warnung("OSS_RETURN_NEGATIVE_BASE", $"Negative Bemessungsgrundlage fuer {land}. Minderungen gehoeren in die Berichtigung " +
                        $"(Satzart 6), nicht in die Umsatzzeile.", land));
                }

                // Rechnerische Probe: Steuer = Bemessungsgrundlage x Satz, mit Rundungstoleranz je Umsatz.
                if (z.VatSatz > 0m)
                {
                    // Worked example: base 123.45 at 19 gives 23.4555, rounded half away from zero
                    // to 23.46. Without a positive rate there is no expected tax, so the whole
                    // check is skipped.
                    var soll = decimal.Round(z.BemessungsgrundlageEur * z.VatSatz / 100m, 2, MidpointRounding.AwayFromZero);
                    var abweichung = Math.Abs(soll - z.SteuerbetragEur);
                    // The allowed deviation grows by one cent per transaction but is at least
                    // 0.05, for example 0.05 for 3 transactions and 0.20 for 20.
                    var zul = Math.Max(0.05m, z.TransaktionenAnzahl * 0.01m);
                    // Only a deviation strictly above the allowance is reported, and only as a
                    // warning.
                    if (abweichung > zul)
                    {
                        befunde.Add(Warnung("OSS_RETURN_VAT_MISMATCH",
                            $"{land}: Steuerbetrag {z.SteuerbetragEur:N2} weicht von {z.BemessungsgrundlageEur:N2} x {z.VatSatz:N2} % = {soll:N2} ab " +
                            $"(Differenz {abweichung:N2}).", land));
                    }
                }
            }

            // Correction rows of type 6 are left out of the total because they refer to earlier
            // periods. The total is rounded to cents before the exact comparison with the header.
            var summe = decimal.Round(datenzeilen.Where(z => z.Satzart != 6).Sum(z => z.BemessungsgrundlageEur), 2,
                MidpointRounding.AwayFromZero);
            // No tolerance applies here: a difference of one cent between the rounded row total
            // and the header is already an error.
            if (summe != meldung.BemessungsgrundlageEur)
            {
                befunde.Add(Fehler("OSS_RETURN_TOTAL_MISMATCH",
                    $"Die Summe der Zeilen ({summe:N2}) stimmt nicht mit der Kopfsumme " +
                    $"({meldung.BemessungsgrundlageEur:N2}) ueberein."));
            }

            return new OssPruefErgebnis { Befunde = befunde };
        }

        /// <summary>
        /// vorUebermittlung is the rebuild flag from Pruefe; it decides whether the unchecked and
        /// missing-document findings are errors or warnings.
        /// </summary>
        private static void PruefeVollstaendigkeit(OssVollstaendigkeit vollstaendigkeit, bool vorUebermittlung, OssReturn meldung, List<OssPruefBefund> befunde)
        {
            var zeitraum = $"Q{meldung.Quartal}/{meldung.Jahr}";

            if (!vollstaendigkeit.Geprueft)
            {
                var text = $"Die Belege von {zeitraum} konnten nicht gegen das OSS-Verzeichnis geprueft werden " +
                    $"({vollstaendigkeit.Fehler}). Ob Umsaetze fehlen, ist damit offen";
                befunde.Add(vorUebermittlung
                    ? Fehler(CodeVollstaendigkeitUngeprueft, text + " -- die Meldung wird erst nach einer vollstaendigen Pruefung freigegeben oder exportiert.")
                    : Warnung(CodeVollstaendigkeitUngeprueft, text + "."));
                // If the check could not run, its lists do not count, so no further completeness
                // findings are added.
                return;
            }

            var sperrend = vollstaendigkeit.Sperrend;
            if (sperrend.Count > 0)
            {
                var text = $"{sperrend.Count} OSS-Umsatz/Umsaetze aus {zeitraum} fehlen im OSS-Verzeichnis, obwohl sie " +
                    $"laut Steuerentscheidung dorthin gehoeren ({Nummern(sperrend)}) -- die Meldung waere zu niedrig. " +
                    "Die Erfassung laesst sich nachholen";
                befunde.Add(vorUebermittlung
                    ? Fehler(CodeBelegeFehlen, text + "; danach die Meldung neu erzeugen.")
                    : Warnung(CodeBelegeFehlen, text + "; die Abweichung gehoert dann in eine Berichtigung."));
            }

            // Documents already reported as blocking are removed so that none is listed twice.
            // Except also drops duplicates within the list.
            var minderungen = vollstaendigkeit.Nacherfassbar.Except(sperrend).ToList();
            if (minderungen.Count > 0)
            {
                befunde.Add(Warnung(CodeMinderungenFehlen,
                    $"{minderungen.Count} Gutschrift(en)/Korrektur(en)/Rueckzahlung(en) aus {zeitraum} mindern womoeglich einen OSS-Umsatz, " +
                    $"stehen aber nicht im OSS-Verzeichnis ({Nummern(minderungen)}) -- die Meldung waere dann zu hoch. " +
                    "Die Erfassung laesst sich nachholen; bleibt danach ein Befund, entscheidet ein Mensch."));
            }

            var unklar = vollstaendigkeit.ZuKlaeren;
            if (unklar.Count > 0)
            {
                befunde.Add(Warnung(CodeBelegeUnklar,
                    $"{unklar.Count} Auslandsbeleg(e) aus {zeitraum} stehen nicht im OSS-Verzeichnis und " +
                    $"brauchen eine Entscheidung ({Nummern(unklar)}) -- bitte pruefen, ob sie " +
                    "meldepflichtig sind."));
            }
        }

        /// <summary>
        /// Lists at most BelegeImBefund documents and counts the rest. For 13 documents the result
        /// is the first ten, followed by " und 3 weitere".
        /// </summary>
        private static string Nummern(IReadOnlyList<OssFehlenderBeleg> belege)
        {
            var nummern = belege.Take(BelegeImBefund).Select(b => $"{b.BelegTyp} {b.Nr}");
            var rest = belege.Count - BelegeImBefund;
            return string.Join(", ", nummern) + (rest > 0 ? $" und {rest} weitere" : string.Empty);
        }

        private static void PruefeBerichtigung(OssReturnLine z, List<OssPruefBefund> befunde, string land)
        {
            // Without the original year and quarter the correction cannot be placed, so one error
            // is added and the remaining checks are skipped.
            if (z.UrsprungJahr is null || z.UrsprungQuartal is null)
            {
                befunde.Add(Fehler("OSS_RETURN_CORRECTION_NO_PERIOD", $"Berichtigung fuer {land} ohne urspruenglichen Besteuerungszeitraum.", land));
                return;
            }

            // A quarter outside 1 to 4 is reported, but the check goes on to the amounts.
            if (z.UrsprungQuartal is < 1 or > 4)
            {
                befunde.Add(Fehler("OSS_RETURN_CORRECTION_BAD_QUARTER", $"Berichtigung fuer {land}: Quartal {z.UrsprungQuartal} ist ungueltig.", land));
            }

            // Die amtliche Satzart 6 verlangt den bisher erklaerten Betrag — die Steuer, die der Mandant fuer diesen
            // Zeitraum und dieses Land abgegeben hat. Fehlt er, ist die Berichtigung nicht nachvollziehbar.
            if (z.BisherErklaerterBetrag is null)
            {
                befunde.Add(Warnung("OSS_RETURN_CORRECTION_NO_PREVIOUS",
                    $"Berichtigung fuer {land}, Q{z.UrsprungQuartal}/{z.UrsprungJahr}: der bisher erklaerte Steuerbetrag ist " +
                    "nicht bekannt. Die amtliche Satzart 6 verlangt ihn.", land));
                // Without the previously declared amount the sum check below has nothing to work
                // with, so it returns after the warning.
                return;
            }

            // If no corrected amount is given, the consistency check is skipped without a finding.
            if (z.BerichtigterBetrag is not null)
            {
                // Bisher erklaert + Aenderung = berichtigt, kaufmaennisch auf Cent gerundet.
                var soll = decimal.Round(z.BisherErklaerterBetrag.Value + z.SteuerbetragEur, 2, MidpointRounding.AwayFromZero);
                // Worked example: previously 100.00 plus change -12.345 gives 87.655, rounded to
                // 87.66. Any other stated corrected amount is an error.
                if (soll != z.BerichtigterBetrag.Value)
                {
                    befunde.Add(Fehler("OSS_RETURN_CORRECTION_INCONSISTENT",
                        $"Berichtigung fuer {land}: bisher {z.BisherErklaerterBetrag:N2} plus Aenderung {z.SteuerbetragEur:N2} " +
                        $"ergibt {soll:N2}, angegeben ist {z.BerichtigterBetrag:N2}.", land));
                }
            }
        }

        /// <summary>
        /// Fehler and Warnung differ only in severity. Without a country argument the finding has
        /// no consumption country.
        /// </summary>
        private static OssPruefBefund Fehler(string code, string meldung, string? land = null) =>
            new() { Schwere = OssPruefSchwere.Fehler, Code = code, Meldung = meldung, Verbrauchsland = land };

        private static OssPruefBefund Warnung(string code, string meldung, string? land = null) =>
            new() { Schwere = OssPruefSchwere.Warnung, Code = code, Meldung = meldung, Verbrauchsland = land };
    }
}
