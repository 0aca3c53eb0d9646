/*
 * Checks one invoice document against fixed booking rules and returns a list of findings. Each
 * finding has an area name, a severity of "ok", "warnung" or "fehler", and a German message. The
 * checks run in a fixed order, from number, date and amount through customer, payment term, bank
 * data, tax, sums, discounts and duplicates to payments and the cancellation status, and the list
 * keeps that order. The caller passes in everything the checks need, including customer, company,
 * comparison documents and the reference time, so the result depends only on the arguments. Some
 * areas can yield two findings and others none.
 */
namespace BribeRio.Database.Analyse.Ki;

using BribeRio.SharedModels;
using BribeRio.SharedModels.Services;

/// <summary>
/// Rechnungs-Pruefung fuer den Assistenten: prueft einen Beleg deterministisch gegen
/// feste Buchungsregeln und liefert Befunde.
///
/// <para>Pruefregel: KEINE raten, keine Erfindung - nur was
/// sicher und nachvollziehbar geprueft werden kann wird gemeldet; fehlende Daten werden als
/// "nicht pruefbar" gemeldet statt stillschweigend ok. Reine Logik ohne I/O, vollstaendig
/// unit-testbar.</para>
/// </summary>
public static class AnalyseKiRechnungPruefung
{
    /// <summary>Als plausibel geltende Steuersaetze.</summary>
    private static readonly decimal[] PlausibleSaetze = { 0m, 7m, 19m };

    /// <summary>
    /// Prueft einen Beleg und liefert die Befunde in fester Pruefreihenfolge.
    /// </summary>
    /// <param name="beleg">Der zu pruefende Beleg.</param>
    /// <param name="positionen">Positionssnapshot-Zeilen des Belegs (fuer Summen und Steuer).</param>
    /// <param name="kunde">Zugeordneter Kunde; <c>null</c>, wenn nicht ladbar.</param>
    /// <param name="firma">Absenderdaten-Firma; <c>null</c>, wenn nicht ladbar.</param>
    /// <param name="vergleichsBelege">Weitere Belege des Vergleichszeitraums (Dubletten/Kundenhistorie).</param>
    /// <param name="jetzt">Referenzzeit (testbar injiziert).</param>
    public static IReadOnlyList<AnalyseKiPruefBefund> Pruefe(
        Dokument beleg,
        IReadOnlyList<DokumentPositionSnapshot> positionen,
        Kunde kunde,
        Firma firma,
        IReadOnlyList<Dokument> vergleichsBelege,
        DateTime jetzt)
    {
        // Every check appends to this one list, so its order is the report order; moving a block
        // changes what the reader sees first.
        var befunde = new List<AnalyseKiPruefBefund>();

        // --- Pflichtangaben: Nr, Datum, Kunde, Betrag -------------------------
        // Rechnungsentwuerfe (noch ohne Nummer) sind kein Fehler.
        if (BelegentwurfRegel.Ist(beleg))
            Warnung(befunde, "Rechnungsnummer",
                "Rechnungsentwurf ohne Nummer: die Nummer vergibt das Speichern als Rechnung im Beleg-Editor.");
        else if (beleg.Nr <= 0)
            Fehler(befunde, "Rechnungsnummer", "Belegnummer fehlt (Nr <= 0).");
        else
            Ok(befunde, "Rechnungsnummer", $"Nr. {beleg.Nr} vorhanden.");

        // A default DateTime counts as missing. Only calendar dates are compared, and one day of
        // lead is tolerated: with jetzt on 10.03., a date of 11.03. is plausible and 12.03. warns.
        if (beleg.Datum == default)
            Fehler(befunde, "Pflichtangaben", "Belegdatum fehlt.");
        else if (beleg.Datum.Date > jetzt.Date.AddDays(1))
            Warnung(befunde, "Pflichtangaben", $"Belegdatum {beleg.Datum:dd.MM.yyyy} liegt in der Zukunft.");
        else
            Ok(befunde, "Pflichtangaben", $"Belegdatum {beleg.Datum:dd.MM.yyyy} plausibel.");

        // This check adds only a warning, never an ok, so a positive amount adds nothing and
        // "Pflichtangaben" then has a single finding.
        if (beleg.Brutto <= 0)
            Warnung(befunde, "Pflichtangaben", "Bruttobetrag ist 0 oder negativ.");

        // --- Kundendaten -------------------------------------------------------
        var kundenName = $"{beleg.KundeVorname} {beleg.KundeNachname}".Trim();
        // The name comes from the first and last name stored on the document; if both are blank,
        // the trimmed string is empty and counts as missing. A customer that is assigned but could
        // not be loaded only warns, since its address cannot be checked.
        if (beleg.KundeId <= 0 || string.IsNullOrWhiteSpace(kundenName))
            Fehler(befunde, "Kundendaten", "Kein Kunde zugeordnet oder Kundenname fehlt.");
        else if (kunde == null)
            Warnung(befunde, "Kundendaten", $"Kunde \"{kundenName}\" konnte nicht geladen werden - Adresse nicht pruefbar.");
        else if (string.IsNullOrWhiteSpace(kunde.Strasse)
            || string.IsNullOrWhiteSpace(kunde.PLZ)
            || string.IsNullOrWhiteSpace(kunde.Ort))
            Warnung(befunde, "Kundendaten", $"Anschrift von \"{kundenName}\" unvollstaendig (Strasse/PLZ/Ort pruefen).");
        else
            Ok(befunde, "Kundendaten", $"Kunde \"{kundenName}\" mit vollstaendiger Anschrift.");

        // --- Zahlungsziel -------------------------------------------------------
        if (beleg.ZahlungszielInTagen < 0)
            Fehler(befunde, "Zahlungsziel", "Zahlungsziel ist negativ.");
        else if (beleg.ZahlungszielInTagen == 0)
            Warnung(befunde, "Zahlungsziel", "Zahlungsziel 0 Tage (sofort faellig) - beabsichtigt?");
        else
            Ok(befunde, "Zahlungsziel", $"{beleg.ZahlungszielInTagen} Tage (faellig am {beleg.Faelligkeitsdatum:dd.MM.yyyy}).");

        // --- Bankdaten -----------------------------------------------------------
        if (firma == null || string.IsNullOrWhiteSpace(firma.IBAN))
            Warnung(befunde, "Bankdaten", "Keine IBAN in den Firmen-Stammdaten hinterlegt.");
        else
            Ok(befunde, "Bankdaten", "IBAN in den Firmen-Stammdaten vorhanden.");

        // --- Steuerlogik -----------------------------------------------------------
        if (beleg.Netto > 0)
        {
            // The effective rate is derived from the stored totals, and the Netto > 0 guard avoids
            // dividing by zero: Netto 100.00 and Brutto 107.00 give 7.00. When Netto and Brutto
            // are both zero or negative, this block adds no finding.
            var effektiv = Math.Round((beleg.Brutto - beleg.Netto) / beleg.Netto * 100m, 2);
            // A tolerance of half a percentage point accepts rounding, so 18.7 counts as 19. A mix
            // of 7 % and 19 % positions lands between the rates and warns.
            if (PlausibleSaetze.Any(s => Math.Abs(effektiv - s) <= 0.5m))
                Ok(befunde, "Steuerlogik", $"Effektiver Steuersatz {effektiv:0.##} % plausibel.");
            else
                Warnung(befunde, "Steuerlogik",
                    $"Effektiver Steuersatz {effektiv:0.##} % passt zu keinem ueblichen Satz (0/7/19 %). " +
                    "Bei gemischten Saetzen ok, sonst pruefen.");
        }
        else if (beleg.Brutto > 0)
            Warnung(befunde, "Steuerlogik", "Netto ist 0, Brutto nicht - Steuerlogik nicht pruefbar.");

        // Positionssaetze gegen die Regelsaetze
        var ungewoehnlich = positionen
            .Select(p => p.UmsatzsteuerProzent)
            .Where(s => PlausibleSaetze.All(ps => Math.Abs(s - ps) > 0.01m))
            .Distinct()
            .ToList();
        // Position rates use a tighter 0.01 tolerance, and Distinct lists each unusual rate once;
        // when all rates are usual, no extra finding is added.
        if (ungewoehnlich.Count > 0)
            Warnung(befunde, "Steuerlogik",
                "Positionen mit unueblichem USt-Satz: "
                + string.Join(", ", ungewoehnlich.Select(s => $"{s:0.##} %")) + ".");

        // --- Summen gegen Positionen ------------------------------------------------
        if (positionen.Count == 0)
            Warnung(befunde, "Summen", "Beleg hat keine Positionen - Summen nicht gegen Positionen pruefbar.");
        else
        {
            // Anzahl * EinzelpreisNetto * (1 - Rabatt%), auf Cent gerundet.
            var positionsNetto = positionen.Sum(p => Math.Round(p.Anzahl * p.EinzelpreisNetto * (1 - p.RabattProzent / 100m), 2));
            // Beleg-Netto ist je nach Modus mit/ohne Sammel-Rabatt gespeichert.
            var differenz = Math.Abs(positionsNetto - beleg.Netto);
            // The second comparison adds the collective discount back, which covers a stored Netto
            // that already has it subtracted: positions 200.00, Rabatt 20.00 and Netto 180.00 give
            // differences of 20.00 and 0.00.
            var differenzMitRabatt = Math.Abs(positionsNetto - (beleg.Netto + beleg.Rabatt));
            var beste = Math.Min(differenz, differenzMitRabatt);
            // The better of both readings is judged against five cents, which absorbs the
            // per-position rounding to the cent.
            if (beste <= 0.05m)
                Ok(befunde, "Summen", $"Positionssumme ({positionsNetto:0.00} EUR netto) passt zum Belegnetto (Differenz {beste:0.00} EUR).");
            else
                Warnung(befunde, "Summen",
                    $"Positionssumme {positionsNetto:0.00} EUR netto weicht {beste:0.00} EUR vom Belegnetto " +
                    $"({beleg.Netto:0.00} EUR) ab - Rundung/Rabatte pruefen.");
        }

        // --- Rabatt & Skonto -----------------------------------------------------------
        if (beleg.RabattPercent < 0)
            Fehler(befunde, "Rabatte", "Negativer Rabatt.");
        else if (beleg.RabattPercent > 30)
            Warnung(befunde, "Rabatte", $"Ungewoehnlich hoher Rabatt: {beleg.RabattPercent:0.#} %.");
        else if (beleg.RabattPercent > 0)
            Ok(befunde, "Rabatte", $"Rabatt {beleg.RabattPercent:0.#} % ({beleg.Rabatt:0.00} EUR).");
        else
            Ok(befunde, "Rabatte", "Kein Rabatt.");

        // A percentage without a term is checked first, so it is reported as an error even above
        // 10 %. A zero or negative Skonto percentage adds no Skonto finding.
        if (beleg.SkontoPercent > 0 && beleg.SkontoTage <= 0)
            Fehler(befunde, "Skonto", $"Skonto {beleg.SkontoPercent:0.#} % ohne Skonto-Frist (Tage = 0).");
        else if (beleg.SkontoPercent > 10)
            Warnung(befunde, "Skonto", $"Ungewoehnlich hohes Skonto: {beleg.SkontoPercent:0.#} %.");
        else if (beleg.SkontoPercent > 0)
            Ok(befunde, "Skonto", $"{beleg.SkontoPercent:0.#} % bei Zahlung binnen {beleg.SkontoTage} Tagen.");

        // --- Dublettenhinweis -------------------------------------------------------------
        var doppelteNr = beleg.Nr > 0
            ? vergleichsBelege.FirstOrDefault(d => d.ID != beleg.ID
                && d.Nr == beleg.Nr && !d.Storniert
                && string.Equals(d.DokumentTyp, beleg.DokumentTyp, StringComparison.OrdinalIgnoreCase))
            : null;
        // The number search only runs for Nr > 0. It takes the first other, non-cancelled document
        // of the same type, with the type compared ignoring case, and excludes the same ID so the
        // document does not find itself.
        if (doppelteNr != null)
            Fehler(befunde, "Dubletten", $"Belegnummer {beleg.Nr} existiert mehrfach (auch Beleg-ID {doppelteNr.ID}).");

        // A likely duplicate has the same customer and type, a gross amount within one cent, and a
        // date at most seven days apart in either direction, e.g. 05.03. against 11.03. Cancelled
        // comparison documents and those matched by BelegentwurfRegel.Ist are skipped.
        var aehnlich = vergleichsBelege.FirstOrDefault(d =>
            d.ID != beleg.ID && !d.Storniert
            && d.KundeId == beleg.KundeId
            && !BelegentwurfRegel.Ist(d)
            && Math.Abs(d.Brutto - beleg.Brutto) <= 0.01m
            && Math.Abs((d.Datum.Date - beleg.Datum.Date).TotalDays) <= 7
            && string.Equals(d.DokumentTyp, beleg.DokumentTyp, StringComparison.OrdinalIgnoreCase));
        // This warning is independent of the number check, so one comparison document can trigger
        // both the error and the warning.
        if (aehnlich != null)
            Warnung(befunde, "Dubletten",
                $"Moegliche Dublette: Beleg Nr. {aehnlich.Nr} vom {aehnlich.Datum:dd.MM.yyyy} " +
                $"hat denselben Kunden und Betrag ({beleg.Brutto:0.00} EUR).");
        // The ok finding is added only when neither search found a match, so "Dubletten" has one
        // or two findings.
        if (doppelteNr == null && aehnlich == null)
            Ok(befunde, "Dubletten", "Keine Dublette im Vergleichszeitraum gefunden.");

        // --- Zahlungshistorie des Belegs -------------------------------------------------
        if (beleg.GesamtBezahltBetrag > beleg.Brutto + 0.01m)
            Warnung(befunde, "Zahlungen",
                $"Ueberzahlung: {beleg.GesamtBezahltBetrag:0.00} EUR bezahlt bei {beleg.Brutto:0.00} EUR brutto.");
        else if (beleg.GesamtBezahltBetrag > 0 && !beleg.Bezahlt)
            Warnung(befunde, "Zahlungen",
                $"Offene Teilzahlung: {beleg.GesamtBezahltBetrag:0.00} von {beleg.Brutto:0.00} EUR bezahlt, " +
                $"Rest {beleg.Brutto - beleg.GesamtBezahltBetrag:0.00} EUR.");
        else if (beleg.Bezahlt)
            Ok(befunde, "Zahlungen", "Beleg ist als bezahlt markiert.");
        else
            Ok(befunde, "Zahlungen", "Noch keine Zahlung erfasst.");

        // Cancellation is only a final warning; all earlier checks still run for a cancelled
        // document.
        if (beleg.Storniert)
            Warnung(befunde, "Status", "Beleg ist STORNIERT.");

        return befunde;
    }

    /// <summary>
    /// These three helpers are the only places that create findings, and "ok", "warnung" and
    /// "fehler" are the only severities used.
    /// </summary>
    private static void Ok(List<AnalyseKiPruefBefund> b, string bereich, string text) =>
        b.Add(new AnalyseKiPruefBefund(bereich, "ok", text));

    private static void Warnung(List<AnalyseKiPruefBefund> b, string bereich, string text) =>
        b.Add(new AnalyseKiPruefBefund(bereich, "warnung", text));

    private static void Fehler(List<AnalyseKiPruefBefund> b, string bereich, string text) =>
        b.Add(new AnalyseKiPruefBefund(bereich, "fehler", text));
}
