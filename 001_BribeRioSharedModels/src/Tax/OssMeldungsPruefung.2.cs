/*
 * Checks an OSS return before export and collects every finding instead of stopping at the first.
 * Pruefe runs its stages in a fixed order: registration, nil return, row count and rule-version
 * coverage on the header, then the excluded transactions, then each data line, and finally the sum
 * of the line bases against the header sum. Correction lines (Berichtigung) go to
 * PruefeBerichtigung. All other lines get country, rate and control-calculation checks. Fehler and
 * Warnung build findings tagged with the consumption country, while Hinweis findings are built
 * inline.
 */
namespace BribeRio.SharedModels.Tax
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Pflichtfeldpruefung einer OSS-Meldung vor dem Export.
    ///
    /// Schwere Befunde (<see cref="OssPruefSchwere.Fehler"/>) sperren den Export; Warnungen und
    /// Hinweise blockieren nicht.
    ///
    /// Quelle: OSS-Merkblatt, Abschnitt III.5 (Datenbeschreibung) und III.2 (zugelassene
    /// Laendercodes).
    /// </summary>
    public static class OssMeldungsPruefung
    {
        /// <summary>Maximale Zahl der Datenzeilen je Meldung (Benutzerhandbuch, Abschnitt 6).</summary>
        public const int MaxDatenzeilen = 6000;

        /// <summary>Toleranz bei der Kontrollrechnung <c>Umsatz x Steuersatz = Steuerbetrag</c>.</summary>
        public static readonly decimal RundungsToleranz = 0.05m;

        /// <summary>
        /// Prueft Kopfsatz, Datenzeilen und die Verkettung von Zeilensumme und Kopfsumme.
        /// </summary>
        /// <param name="meldung">Kopfsatz.</param>
        /// <param name="zeilen">Datenzeilen.</param>
        /// <param name="ausgeschlossen">Nicht uebernommene Transaktionen.</param>
        /// <param name="registrierung">Teilnahmeentscheidung des Unternehmens.</param>
        public static OssPruefErgebnis Pruefe(
            OssReturn meldung,
            IReadOnlyList<OssReturnLine> zeilen,
            IReadOnlyList<OssAusgeschlosseneTransaktion>? ausgeschlossen = null,
            OssRegistration? registrierung = null)
        {
            // A null line list is treated as empty, so it still reaches the total check. With no
            // lines the sum is 0.00, and only a header sum of 0.00 passes.
            var befunde = new List<OssPruefBefund>();
            IReadOnlyList<OssReturnLine> daten = zeilen ?? Array.Empty<OssReturnLine>();

            // Ohne wirksame Teilnahmeentscheidung im Zeitraum ist keine OSS-Erklaerung zulaessig.
            if (registrierung == null || registrierung.Status == OssRegistrationStatus.Unknown)
            {
                // Only a null registration or status Unknown triggers this error; every other
                // status passes here.
                befunde.Add(Fehler(
                    "OSS_RETURN_NO_REGISTRATION",
                    "Fuer diesen Mandanten ist keine OSS-Teilnahme hinterlegt. Ohne wirksame " +
                    "Teilnahme kann keine OSS-Erklaerung abgegeben werden."));
            }

            // The nil return is only a hint and does not end the check, so the line and total
            // checks below still run.
            if (meldung.IstNullmeldung)
            {
                befunde.Add(new OssPruefBefund
                {
                    Schwere = OssPruefSchwere.Hinweis,
                    Code = "OSS_RETURN_NIL",
                    Meldung = $"Im Zeitraum Q{meldung.Quartal}/{meldung.Jahr} sind keine OSS-Umsaetze " +
                              "erfasst. Es ist trotzdem eine Nullmeldung abzugeben.",
                });
            }

            // Lines above the limit are still checked one by one. The error only marks the count:
            // 6001 lines give one error.
            if (daten.Count > MaxDatenzeilen)
            {
                befunde.Add(Fehler(
                    "OSS_RETURN_TOO_MANY_ROWS",
                    $"Die Meldung hat {daten.Count} Datenzeilen. Die BOP-Schnittstelle erlaubt " +
                    $"hoechstens {MaxDatenzeilen}."));
            }

            // Ohne Regelversion ist die Meldung nicht rekonstruierbar und wird nicht exportiert.
            if (string.IsNullOrWhiteSpace(meldung.RegelVersion))
            {
                // When RegelVersion is missing, the else branch cannot run, so no expiry warning
                // is issued alongside this error.
                befunde.Add(Fehler(
                    "OSS_RETURN_NO_RULE_VERSION",
                    $"Der Meldung {meldung.Jahr}/Q{meldung.Quartal} ist keine Regelversion " +
                    "zugeordnet. Damit ist nicht rekonstruierbar, nach welchem Regelwerk sie " +
                    "gerechnet wurde -- sie wird nicht exportiert. Ist der Zeitraum von keiner " +
                    "hinterlegten Regelversion abgedeckt, muss diese zuerst geprueft und eingetragen " +
                    "werden (docs/tax/oss/oss-vida-roadmap.md, Abschnitt 5)."));
            }
            else if (meldung.Quartal >= 1 && meldung.Quartal <= 4 && meldung.Jahr > 0)
            {
                // Frist proaktiv benennen: gilt am ersten Tag des Folgequartals keine hinterlegte
                // Regelversion, scheitert die naechste Meldung. Die aktuelle bleibt unberuehrt.
                DateTime naechstesQuartalBeginn = new OssQuartal(meldung.Jahr, meldung.Quartal).Ende.AddDays(1);
                // Reached only when RegelVersion is set, Quartal is 1 to 4 and Jahr is positive,
                // so an out-of-range period never builds an OssQuartal. The date looked up is one
                // day past the quarter's Ende: if Ende is 30 June, a version must be valid on 1
                // July. A null result only warns, because this return already carries a
                // RegelVersion.
                if (TaxRuleVersion.GueltigAm(naechstesQuartalBeginn) == null)
                {
                    befunde.Add(Warnung(
                        "OSS_RETURN_RULE_VERSION_EXPIRING",
                        $"Ab dem {naechstesQuartalBeginn:dd.MM.yyyy} ist keine geprüfte Regelversion mehr " +
                        "hinterlegt. Diese Meldung ist davon nicht betroffen; die naechste waere ohne " +
                        "Regelversion nicht exportierbar. Vorgehen: docs/tax/oss/oss-vida-roadmap.md, " +
                        "Abschnitt 5."));
                }
            }

            // Each excluded transaction becomes one finding. Only the exact, case-sensitive code
            // OSS_RETURN_TX_UNDER_REVIEW is a Fehler; any other code, including a differently
            // cased one, stays a Hinweis.
            foreach (OssAusgeschlosseneTransaktion aus in ausgeschlossen ?? Array.Empty<OssAusgeschlosseneTransaktion>())
            {
                befunde.Add(new OssPruefBefund
                {
                    Schwere = aus.Code == "OSS_RETURN_TX_UNDER_REVIEW"
                        ? OssPruefSchwere.Fehler : OssPruefSchwere.Hinweis,
                    Code = aus.Code,
                    Meldung = $"Beleg {aus.BelegNummer}: {aus.Grund}",
                });
            }

            foreach (OssReturnLine z in daten)
            {
                // The consumption country is attached to each line finding, so every finding names
                // its Verbrauchsland.
                string land = z.VerbrauchslandBop;

                if (!BopCountryCode.IstZulaessig(land))
                {
                    befunde.Add(Fehler(
                        "OSS_RETURN_INVALID_COUNTRY",
                        $"\"{land}\" ist kein zulaessiger Verbrauchsmitgliedstaat der BOP-Schnittstelle. " +
                        "Griechenland ist \"EL\", Nordirland \"XI\".",
                        land));
                }

                // IsDefined rejects numbers outside OssSatzart, and Unbestimmt is rejected even
                // though it is defined. The line still runs through the checks below, so an
                // invalid record type can produce further findings.
                if (!Enum.IsDefined(typeof(OssSatzart), z.Satzart) || z.Satzart == (int)OssSatzart.Unbestimmt)
                {
                    befunde.Add(Fehler(
                        "OSS_RETURN_INVALID_RECORD_TYPE",
                        $"Satzart {z.Satzart} ist nicht zulaessig.",
                        land));
                }

                // Berichtigungszeilen tragen andere Pflichtfelder und werden gesondert geprueft.
                if (z.Satzart == (int)OssSatzart.Berichtigung)
                {
                    // Correction lines skip the rate, base and control checks, because their
                    // SteuerbetragEur is the change against the earlier return.
                    PruefeBerichtigung(z, befunde, land);
                }
                else
                {
                    // Only Satzart 5 requires a dispatch country. For other record types it is
                    // optional, but when present it still has to pass the code check below.
                    if (z.Satzart == (int)OssSatzart.WarenAusAnderemMitgliedstaat &&
                        string.IsNullOrWhiteSpace(z.AbgangslandBop))
                    {
                        befunde.Add(Fehler(
                            "OSS_RETURN_MISSING_DISPATCH_COUNTRY",
                            "Satzart 5 (Warenlieferung aus einem anderen Mitgliedstaat) verlangt das " +
                            "Land des Beginns der Befoerderung.",
                            land));
                    }

                    // Any non-blank dispatch country is checked, whichever record type the line
                    // has.
                    if (!string.IsNullOrWhiteSpace(z.AbgangslandBop) &&
                        !BopCountryCode.IstZulaessig(z.AbgangslandBop))
                    {
                        befunde.Add(Fehler(
                            "OSS_RETURN_INVALID_DISPATCH_COUNTRY",
                            $"\"{z.AbgangslandBop}\" ist kein zulaessiger Laendercode fuer das Abgangsland.",
                            land));
                    }

                    // Satzart des Steuersatzes: bestimmt oder es gibt nichts zu melden. Eine
                    // geratene Standard-/ermaessigt-Unterscheidung wird nicht exportiert.
                    if (string.Equals(z.VatSatzart, "Unknown", StringComparison.OrdinalIgnoreCase))
                    {
                        // Compared case-insensitively, so unknown in any casing fails; any other
                        // text, including an empty one, passes this check.
                        befunde.Add(Fehler(
                            "OSS_RETURN_UNKNOWN_RATE_TYPE",
                            $"Die Satzart des Steuersatzes ist fuer {land} nicht bestimmt.",
                            land));
                    }

                    // Zero or negative rates fail here and skip both the precision check and the
                    // control calculation.
                    if (z.VatSatz <= 0m)
                    {
                        befunde.Add(Fehler(
                            "OSS_RETURN_INVALID_RATE",
                            $"Steuersatz {z.VatSatz} fuer {land} ist nicht plausibel.",
                            land));
                    }
                    else if (decimal.Round(z.VatSatz, 2) != z.VatSatz)
                    {
                        // decimal.Round uses banker's rounding, but a value with a nonzero third
                        // decimal always differs after rounding. For example, 19.125 becomes 19.12
                        // and fails, while 7.50 stays 7.50 and passes.
                        befunde.Add(Fehler(
                            "OSS_RETURN_RATE_PRECISION",
                            $"Steuersatz {z.VatSatz} fuer {land} hat mehr als zwei Nachkommastellen.",
                            land));
                    }

                    // This is only a warning: the negative amount still enters the sum that is
                    // compared with the header below.
                    if (z.BemessungsgrundlageEur < 0m)
                    {
                        // Minderungen aus Stornierung/Gutschrift gehoeren in die Berichtigung
                        // (Satzart 6), nicht als negativer Betrag in die Umsatzzeile.
                        befunde.Add(Warnung(
                            "OSS_RETURN_NEGATIVE_BASE",
                            $"Negative Bemessungsgrundlage fuer {land}. Minderungen gehoeren in die " +
                            "Berichtigung (Satzart 6), nicht in die Umsatzzeile.",
                            land));
                    }

                    // Die Kontrollrechnung setzt einen positiven Steuersatz voraus.
                    if (z.VatSatz > 0m)
                    {
                        // The expected tax is the base times the percent rate, rounded half away
                        // from zero to cents. For example, 33.33 at 19 gives 6.3327, which rounds
                        // to 6.33.
                        decimal erwartet = Math.Round(
                            z.BemessungsgrundlageEur * z.VatSatz / 100m,
                            2,
                            MidpointRounding.AwayFromZero);

                        decimal abweichung = Math.Abs(erwartet - z.SteuerbetragEur);
                        // The tolerance grows by one cent per transaction and has a floor of 0.05.
                        // So 3 transactions allow 0.05, and 12 allow 0.12.
                        decimal toleranz = Math.Max(0.05m, z.TransaktionenAnzahl * 0.01m);

                        // The comparison is strictly greater, so a difference exactly equal to the
                        // tolerance passes. A mismatch is only a warning.
                        if (abweichung > toleranz)
                        {
                            befunde.Add(Warnung(
                                "OSS_RETURN_VAT_MISMATCH",
                                $"{land}: Steuerbetrag {z.SteuerbetragEur:N2} weicht von " +
                                $"{z.BemessungsgrundlageEur:N2} x {z.VatSatz:N2} % = {erwartet:N2} ab " +
                                $"(Differenz {abweichung:N2}).",
                                land));
                        }
                    }
                }
            }

            // Die Summe der Zeilen muss auf den Cent genau der Kopfsumme entsprechen. Negative
            // Betraege zaehlen hier mit. Satzart 6 (Berichtigungs-Differenz) bleibt draussen: sie
            // ist kein Umsatz, ihr Betrag ist nur ihre Aenderung gegenueber der Erklaerung.
            decimal summe = Math.Round(
                daten.Where(z => z.Satzart != (int)OssSatzart.Berichtigung).Sum(z => z.BemessungsgrundlageEur),
                2,
                MidpointRounding.AwayFromZero);

            // The header value is compared exactly, without rounding it. Line bases 10.00 and
            // 5.005 sum to 15.005, which rounds to 15.01, so a header of 15.00 fails.
            if (summe != meldung.BemessungsgrundlageEur)
            {
                befunde.Add(Fehler(
                    "OSS_RETURN_TOTAL_MISMATCH",
                    $"Die Summe der Zeilen ({summe:N2}) stimmt nicht mit der Kopfsumme " +
                    $"({meldung.BemessungsgrundlageEur:N2}) ueberein."));
            }

            // Every finding from every stage is returned, in the order it was added.
            return new OssPruefErgebnis { Befunde = befunde };
        }

        /// <summary>
        /// Checks one correction line. A missing original period ends the check early, so no
        /// further findings come from that line.
        /// </summary>
        private static void PruefeBerichtigung(OssReturnLine z, List<OssPruefBefund> befunde, string land)
        {
            if (z.UrsprungJahr == null || z.UrsprungQuartal == null)
            {
                befunde.Add(Fehler(
                    "OSS_RETURN_CORRECTION_NO_PERIOD",
                    $"Berichtigung fuer {land} ohne urspruenglichen Besteuerungszeitraum.",
                    land));
                return;
            }

            // A bad quarter is reported but does not stop the remaining checks.
            if (z.UrsprungQuartal < 1 || z.UrsprungQuartal > 4)
            {
                befunde.Add(Fehler(
                    "OSS_RETURN_CORRECTION_BAD_QUARTER",
                    $"Berichtigung fuer {land}: Quartal {z.UrsprungQuartal} ist ungueltig.",
                    land));
            }

            // Without the previously declared amount nothing can be recomputed, so this warning
            // ends the check.
            if (z.BisherErklaerterBetrag == null)
            {
                befunde.Add(Warnung(
                    "OSS_RETURN_CORRECTION_NO_PREVIOUS",
                    $"Berichtigung fuer {land}, Q{z.UrsprungQuartal}/{z.UrsprungJahr}: der bisher " +
                    "erklaerte Steuerbetrag ist nicht bekannt. Die amtliche Satzart 6 verlangt ihn.",
                    land));
                return;
            }

            // Der berichtigte Betrag muss aus bisher erklaertem Betrag und Aenderung hervorgehen.
            if (z.BerichtigterBetrag != null)
            {
                // The corrected amount must equal the previous amount plus the change, to the
                // cent. For example, 100.00 plus -20.00 gives 80.00, so 80.00 passes and 79.99 is
                // an error. A null BerichtigterBetrag skips this check without a finding.
                decimal erwartet = Math.Round(z.BisherErklaerterBetrag.Value + z.SteuerbetragEur,
                    2, MidpointRounding.AwayFromZero);
                if (erwartet != z.BerichtigterBetrag.Value)
                {
                    befunde.Add(Fehler(
                        "OSS_RETURN_CORRECTION_INCONSISTENT",
                        $"Berichtigung fuer {land}: bisher {z.BisherErklaerterBetrag:N2} plus " +
                        $"Aenderung {z.SteuerbetragEur:N2} ergibt {erwartet:N2}, angegeben ist " +
                        $"{z.BerichtigterBetrag:N2}.",
                        land));
                }
            }
        }

        /// <summary>
        /// These helpers cover the two severities that carry an optional country; Hinweis findings
        /// are built inline.
        /// </summary>
        private static OssPruefBefund Fehler(string code, string meldung, string? land = null) =>
            new OssPruefBefund { Schwere = OssPruefSchwere.Fehler, Code = code, Meldung = meldung, Verbrauchsland = land };

        private static OssPruefBefund Warnung(string code, string meldung, string? land = null) =>
            new OssPruefBefund { Schwere = OssPruefSchwere.Warnung, Code = code, Meldung = meldung, Verbrauchsland = land };
    }
}
