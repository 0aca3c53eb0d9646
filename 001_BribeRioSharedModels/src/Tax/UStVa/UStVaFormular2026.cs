/*
 * Defines the fixed 2026 layout of the advance VAT return form (rows 13 to 52) and keeps a working
 * state consistent with it. Erstellen checks year and period, fills a stand with all 40 rows,
 * their field keys and their editability, and then runs Neuberechnen. Neuberechnen checks the row
 * set and the amounts, truncates bases to whole euros, rounds entered tax to cents, and derives
 * rows 13, 14, 25 and 26 and the totals in rows 37, 45, 48 and 50. Pruefen collects messages
 * instead of throwing. It compares a stand against a fresh Erstellen template and, when
 * fuerAusgabe is set, also checks the header data needed for output.
 */
namespace BribeRio.SharedModels.Tax.UStVa;

/// <summary>
/// Amtlicher Formularstand für USt 1 A ab 2026 mit allen installierten Kennzahlen der Felder 13 bis 52.
/// Die Felder 13 bis 52 entsprechen dem amtlichen Vordruckmuster vom 29.12.2025:
/// <see href="https://www.bundesfinanzministerium.de/Content/DE/Downloads/BMF_Schreiben/Steuerarten/Umsatzsteuer/2025-12-29-vordruckmuster-USt-voranmeldung-2026.pdf"/>.
/// </summary>
public static class UStVaFormular2026
{
    public const string Quelle = "https://www.bundesfinanzministerium.de/Content/DE/Downloads/BMF_Schreiben/Steuerarten/Umsatzsteuer/2025-12-29-vordruckmuster-USt-voranmeldung-2026.pdf";
    /// <summary>
    /// Bound for every amount in both directions. BetragImBereich accepts -Hoechstbetrag to
    /// +Hoechstbetrag, while SonderbetragGueltig accepts only 0 to Hoechstbetrag.
    /// </summary>
    private const decimal Hoechstbetrag = 999999999999m;

    /// <summary>
    /// Rows whose tax Neuberechnen overwrites. Their entered tax is therefore ignored by the range
    /// check in Neuberechnen, and Pruefen does not report a tax value on them as a missing field.
    /// </summary>
    public static bool SteuerWirdBerechnet(int zeile) => zeile is 13 or 14 or 25 or 26 or 37 or 45 or 48 or 50;

    /// <summary>
    /// Returns the rate as a percentage, for example 19 for row 25, and null for every row without
    /// a fixed rate. Neuberechnen keeps its own fraction table for the same four rows, so a rate
    /// change must be made in both places.
    /// </summary>
    public static decimal? BerechneterSatz(int zeile) => zeile switch
    {
        13 or 25 => 19m,
        14 or 26 => 7m,
        _ => null,
    };

    /// <summary>
    /// Maps a row number to its form section by range, for example 40 to "F" and 37 to its own
    /// "Summe" entry. Any number outside 13 to 52 throws.
    /// </summary>
    public static UStVaAbschnitt Abschnitt(int zeile) => zeile switch
    {
        >= 13 and <= 18 => new("A", "A. Steuerpflichtige Lieferungen, sonstige Leistungen und unentgeltliche Wertabgaben"),
        >= 19 and <= 23 => new("B", "B. Steuerfreie Lieferungen, sonstige Leistungen und unentgeltliche Wertabgaben"),
        >= 24 and <= 29 => new("C", "C. Innergemeinschaftliche Erwerbe"),
        >= 30 and <= 32 => new("D", "D. Leistungsempfänger als Steuerschuldner (§ 13b UStG)"),
        >= 33 and <= 36 => new("E", "E. Ergänzende Angaben zu Umsätzen"),
        37 => new("Summe", "Umsatzsteuer"),
        >= 38 and <= 45 => new("F", "F. Abziehbare Vorsteuerbeträge und Berichtigung des Vorsteuerabzugs"),
        >= 46 and <= 47 => new("G", "G. Andere Steuerbeträge"),
        >= 48 and <= 50 => new("H", "H. Vorauszahlung/Überschuss"),
        >= 51 and <= 52 => new("I", "I. Ergänzende Angaben zu Minderungen nach § 17 Absatz 1 Sätze 1 und 2 in Verbindung mit Absatz 2 Nummer 1 Satz 1 UStG"),
        _ => throw new ArgumentOutOfRangeException(nameof(zeile), "Die Betragszeilen des Vordrucks sind 13 bis 52."),
    };

    /// <summary>
    /// Builds a new stand in row order 13 to 52. Pruefen calls this to get the expected field keys
    /// and flags, so any change here also changes what Pruefen accepts.
    /// </summary>
    public static UStVaFormularStand Erstellen(int jahr, int periode, UStVAZeitraum zeitraum)
    {
        PruefePeriode(jahr, periode, zeitraum);
        var stand = new UStVaFormularStand { Jahr = jahr, Periode = periode, Zeitraum = zeitraum };
        // Local helpers differ only in which fields they set. Betrag sets an editable base only,
        // Betragsteuer sets a tax key only, and Paar sets both; Paar with steuerEditierbar false
        // marks a row whose tax is computed.
        void Betrag(int n, string text, string code) => stand.Zeilen.Add(new UStVaFormularZeile { Zeile = n, Bezeichnung = text, KennzahlBemessung = code, BemessungEditierbar = true });
        void Paar(int n, string text, string b, string? t, bool steuerEditierbar = true) => stand.Zeilen.Add(new UStVaFormularZeile
        {
            Zeile = n,
            Bezeichnung = text,
            KennzahlBemessung = b,
            KennzahlSteuer = t,
            BemessungEditierbar = true,
            SteuerEditierbar = steuerEditierbar,
        });
        void Betragsteuer(int n, string text, string? code, bool editierbar = true) => stand.Zeilen.Add(new UStVaFormularZeile
        {
            Zeile = n,
            Bezeichnung = text,
            KennzahlSteuer = code,
            SteuerEditierbar = editierbar,
        });

        Paar(13, "Steuerpflichtige Umsätze zu 19 %", "81", null, false);
        Paar(14, "Steuerpflichtige Umsätze zu 7 %", "86", null, false);
        Betrag(15, "Steuerpflichtige Umsätze zu 0 % (§ 12 Abs. 3 UStG)", "87");
        Paar(16, "Steuerpflichtige Umsätze zu anderen Steuersätzen", "35", "36");
        Betrag(17, "Land- und forstwirtschaftliche Lieferungen an Abnehmer mit USt-ID", "77");
        Paar(18, "Weitere Umsätze nach § 24 UStG", "76", "80");
        Betrag(19, "Innergemeinschaftliche Lieferungen an Abnehmer mit USt-ID", "41");
        Betrag(20, "Innergemeinschaftliche Lieferungen neuer Fahrzeuge ohne Abnehmer-USt-ID", "44");
        Betrag(21, "Neue Fahrzeuge außerhalb eines Unternehmens (§ 2a UStG)", "49");
        Betrag(22, "Weitere steuerfreie Umsätze mit Vorsteuerabzug, insbesondere Ausfuhr", "43");
        Betrag(23, "Steuerfreie Umsätze ohne Vorsteuerabzug", "48");
        Betrag(24, "Steuerfreie innergemeinschaftliche Erwerbe", "91");
        Paar(25, "Steuerpflichtige innergemeinschaftliche Erwerbe zu 19 %", "89", null, false);
        Paar(26, "Steuerpflichtige innergemeinschaftliche Erwerbe zu 7 %", "93", null, false);
        Betrag(27, "Steuerpflichtige innergemeinschaftliche Erwerbe zu 0 %", "90");
        Paar(28, "Innergemeinschaftliche Erwerbe zu anderen Steuersätzen", "95", "98");
        Paar(29, "Erwerb neuer Fahrzeuge von Lieferern ohne USt-ID", "94", "96");
        Paar(30, "Sonstige Leistungen aus dem übrigen Gemeinschaftsgebiet (§ 13b Abs. 1)", "46", "47");
        Paar(31, "Grunderwerbsteuerpflichtige Umsätze (§ 13b Abs. 2 Nr. 3)", "73", "74");
        Paar(32, "Andere Leistungen mit Steuerschuldnerschaft des Leistungsempfängers", "84", "85");
        Betrag(33, "Innergemeinschaftliche Dreiecksgeschäfte: Lieferungen des ersten Abnehmers", "42");
        Betrag(34, "Eigene Umsätze, für die der Leistungsempfänger die Steuer schuldet", "60");
        Betrag(35, "Nicht steuerbare sonstige Leistungen nach § 18b Satz 1 Nr. 2 UStG", "21");
        Betrag(36, "Übrige nicht steuerbare Umsätze mit Leistungsort außerhalb Deutschlands", "45");
        Betragsteuer(37, "Summe der Umsatzsteuer (Zeilen 13–18 und 25–32)", null, false);
        Betragsteuer(38, "Vorsteuerbeträge aus Rechnungen anderer Unternehmer", "66", true);
        Betragsteuer(39, "Vorsteuerbeträge aus innergemeinschaftlichen Erwerben", "61", true);
        Betragsteuer(40, "Entstandene Einfuhrumsatzsteuer", "62", true);
        Betragsteuer(41, "Vorsteuerbeträge aus Leistungen nach § 13b UStG", "67", true);
        Betragsteuer(42, "Vorsteuerbeträge nach Durchschnittssätzen (§ 23a UStG)", "63", true);
        Betragsteuer(43, "Vorsteuerabzug für innergemeinschaftliche Fahrzeuglieferungen (§ 15 Abs. 4a)", "59", true);
        Betragsteuer(44, "Berichtigung des Vorsteuerabzugs (§ 15a UStG)", "64", true);
        Betragsteuer(45, "Verbleibender Betrag (Zeile 37 abzüglich Zeilen 38–44)", null, false);
        Betragsteuer(46, "Steuer infolge Wechsels der Besteuerungsform und Nachsteuer", "65", true);
        Betragsteuer(47, "Unrichtig/unberechtigt ausgewiesene und weitere geschuldete Steuer", "69", true);
        Betragsteuer(48, "Umsatzsteuer-Vorauszahlung / Überschuss (Zeilen 45–47)", null, false);
        Betragsteuer(49, "Anrechnung der festgesetzten Sondervorauszahlung", "39", true);
        Betragsteuer(50, "Verbleibende Umsatzsteuer-Vorauszahlung / Überschuss", "83", false);
        Betrag(51, "Ergänzende Angabe: Minderung der Bemessungsgrundlage nach § 17 UStG", "50");
        Betragsteuer(52, "Ergänzende Angabe: Minderung der abziehbaren Vorsteuer nach § 17 UStG", "37", true);
        // Run once here so the computed rows start with their derived values, such as 0 in row 37
        // when nothing is entered.
        Neuberechnen(stand);
        return stand;
    }

    /// <summary>
    /// Recomputes the derived rows in place and throws on a missing stand, an invalid period or an
    /// incomplete row set. If any amount is out of range, it clears the computed taxes and the
    /// confirmation flag and leaves all other values unchanged.
    /// </summary>
    public static void Neuberechnen(UStVaFormularStand stand)
    {
        ArgumentNullException.ThrowIfNull(stand);
        PruefePeriode(stand.Jahr, stand.Periode, stand.Zeitraum);
        // Sorting the row numbers and comparing them with 13..52 rejects both gaps and duplicates.
        // ToDictionary below relies on the numbers being unique.
        if (stand.Zeilen is null || stand.Zeilen.Count != 40 ||
            !stand.Zeilen.Select(z => z.Zeile).OrderBy(n => n).SequenceEqual(Enumerable.Range(13, 40)))
        {
            throw new ArgumentException("Der Arbeitsstand enthält nicht genau die vollständigen Formularzeilen 13 bis 52.", nameof(stand));
        }

        var zeilen = stand.Zeilen.ToDictionary(z => z.Zeile);
        // Tax on computed rows is excluded here because it is replaced later anyway. Bases are
        // checked on every row.
        bool eingabenUngueltig = stand.Zeilen.Any(z => !BetragImBereich(z.Bemessungsgrundlage)
            || (!SteuerWirdBerechnet(z.Zeile) && !BetragImBereich(z.Steuer)));
        if (eingabenUngueltig)
        {
            foreach (var berechnet in stand.Zeilen.Where(z => SteuerWirdBerechnet(z.Zeile)))
                berechnet.Steuer = null;
            stand.AngabenGeprueft = false;
            return;
        }

        // Bases are cut to whole euros, for example 1000.99 becomes 1000. Row 49 is not rounded,
        // so an invalid special prepayment such as 12.345 stays as entered and is reported instead
        // of being silently corrected.
        foreach (var z in stand.Zeilen)
        {
            if (z.Bemessungsgrundlage is { } bg)
                z.Bemessungsgrundlage = decimal.Truncate(bg);
            if (z.Steuer is { } s && z.Zeile != 49)
                z.Steuer = decimal.Round(s, 2, MidpointRounding.AwayFromZero);
        }

        foreach (var (feld, satz) in new[] { (13, 0.19m), (14, 0.07m), (25, 0.19m), (26, 0.07m) })
        {
            // Because the base is a whole number, the product never has more than two decimals.
            // For example, 1001 × 0.19 = 190.19, and 1003 × 0.07 = 70.21. An empty base gives an
            // empty tax.
            zeilen[feld].Steuer = zeilen[feld].Bemessungsgrundlage is { } bg ? bg * satz : null;
        }
        // Inclusive range sum that counts empty tax as 0. For example, Summe(45, 47) with 300.00,
        // null and 20.00 gives 320.00.
        decimal Summe(int a, int b) => Enumerable.Range(a, b - a + 1).Sum(n => zeilen[n].Steuer ?? 0);
        zeilen[37].Steuer = Summe(13, 18) + Summe(25, 32);
        // Row 37 is never null after the previous line, so row 45 is always row 37 minus rows 38
        // to 44.
        zeilen[45].Steuer = zeilen[37].Steuer is { } sum ? sum - Summe(38, 44) : null;
        zeilen[48].Steuer = Summe(45, 47);
        var sonder = zeilen[49].Steuer;
        // Row 50 is row 48 minus the special prepayment, for example 500.00 − 120.00 = 380.00. A
        // negative result is a surplus. If row 49 is invalid, row 50 stays empty and the stand
        // loses its confirmation.
        zeilen[50].Steuer = !SonderbetragGueltig(sonder) ? null : zeilen[48].Steuer - (sonder ?? 0m);
        if (!SonderbetragGueltig(sonder))
            stand.AngabenGeprueft = false;
    }

    /// <summary>
    /// Returns all found messages, or an empty list when there are none. It stops early on a
    /// missing stand, an invalid period or a broken row set, because the later checks look up rows
    /// by number.
    /// </summary>
    public static IReadOnlyList<string> Pruefen(UStVaFormularStand? stand, bool fuerAusgabe = false)
    {
        var fehler = new List<string>();
        if (stand is null)
        {
            fehler.Add("Kein Formularstand vorhanden.");
            return fehler;
        }
        try
        {
            PruefePeriode(stand.Jahr, stand.Periode, stand.Zeitraum);
        }
        catch (ArgumentException ex)
        {
            fehler.Add(ex.Message);
            return fehler;
        }
        if (stand.Zeilen is null || stand.Zeilen.Count != 40 ||
            stand.Zeilen.Any(z => z is null) ||
            !stand.Zeilen.Select(z => z.Zeile).OrderBy(n => n).SequenceEqual(Enumerable.Range(13, 40)))
        {
            fehler.Add("Die Formularzeilen 13–52 fehlen oder sind doppelt vorhanden.");
            return fehler;
        }

        var vorlage = Erstellen(stand.Jahr, stand.Periode, stand.Zeitraum).Zeilen.ToDictionary(z => z.Zeile);
        foreach (var z in stand.Zeilen)
        {
            var erwartet = vorlage[z.Zeile];
            // Unlike Neuberechnen, this also range-checks the tax of computed rows.
            if (!BetragImBereich(z.Bemessungsgrundlage) || !BetragImBereich(z.Steuer))
                fehler.Add($"Zeile {z.Zeile}: Der Betrag überschreitet die unterstützte Grenze von 999.999.999.999 EUR.");
            // Keys and editability must match the template exactly, so a stand built with another
            // layout is reported row by row.
            if (z.KennzahlBemessung != erwartet.KennzahlBemessung || z.KennzahlSteuer != erwartet.KennzahlSteuer ||
                z.BemessungEditierbar != erwartet.BemessungEditierbar || z.SteuerEditierbar != erwartet.SteuerEditierbar)
            {
                fehler.Add($"Zeile {z.Zeile}: Feldzuordnung entspricht nicht dem amtlichen Formular 2026.");
            }
            if (!erwartet.BemessungEditierbar && z.Bemessungsgrundlage is not null)
                fehler.Add($"Zeile {z.Zeile}: Das Formular besitzt hier kein Bemessungsfeld.");
            // A computed row is skipped here, because it always carries a derived tax.
            if (!erwartet.SteuerEditierbar && !SteuerWirdBerechnet(z.Zeile) && z.Steuer is not null)
                fehler.Add($"Zeile {z.Zeile}: Das Formular besitzt hier kein Steuerfeld.");
        }
        // The messages from these checks are appended unchanged.
        fehler.AddRange(UStVaFormularVorbelegung.PruefeAnlagenQuellen(stand));
        SondervorauszahlungPruefen(stand, fehler);
        if (stand.FormularVersion != "USt1A-2026-2025-12-29")
            fehler.Add("Der Arbeitsstand verwendet eine nicht unterstützte Formularversion.");

        // Output-only checks: explicit confirmation, a review note, and complete company header
        // data.
        if (fuerAusgabe)
        {
            if (!stand.AngabenGeprueft) fehler.Add("Die Angaben wurden noch nicht ausdrücklich geprüft und bestätigt.");
            if (string.IsNullOrWhiteSpace(stand.Pruefvermerk))
                fehler.Add("Prüfvermerk zur Vollständigkeit, zu offenen Hinweisen und zu manuellen Ergänzungen eintragen.");
            var kopf = stand.Kopf;
            if (kopf is null) fehler.Add("Die Angaben zum Unternehmen fehlen.");
            else
            {
                if (string.IsNullOrWhiteSpace(kopf.Steuernummer)) fehler.Add("Steuernummer fehlt.");
                if (string.IsNullOrWhiteSpace(kopf.Finanzamt)) fehler.Add("Finanzamt fehlt.");
                if (string.IsNullOrWhiteSpace(kopf.Unternehmer)) fehler.Add("Name des Unternehmens fehlt.");
                if (string.IsNullOrWhiteSpace(kopf.Anschrift)) fehler.Add("Anschrift fehlt.");
                // A null kind does not match this pattern, so only a set value outside 1 to 4 is
                // reported.
                if (kopf.ErgaenzendeAngabenArt is < 1 or > 4)
                    fehler.Add("Ergänzende Angaben: Kennzahl 500 muss eine der amtlichen Ausprägungen 1 bis 4 enthalten.");
                if (kopf.ErgaenzendeAngabenArt.HasValue && string.IsNullOrWhiteSpace(kopf.ErgaenzendeAngabenText))
                    fehler.Add("Die angekreuzten ergänzenden Angaben benötigen eine gesonderte Erläuterung.");
                if (!string.IsNullOrWhiteSpace(kopf.ErgaenzendeAngabenText) && kopf.ErgaenzendeAngabenArt is null)
                    fehler.Add("Für die ergänzende Erläuterung Kennzahl 500 aktivieren.");
                // Only the calendar year of the change date is compared with the stand's year.
                if (kopf.WechselRegelbesteuerung is { } datum && datum.Year != stand.Jahr)
                    fehler.Add("Der Wechsel zur Regelbesteuerung muss im Formularjahr liegen.");
            }
        }
        return fehler;
    }

    private static bool BetragImBereich(decimal? wert) =>
        wert is null || wert >= -Hoechstbetrag && wert <= Hoechstbetrag;

    /// <summary>
    /// Null counts as valid. Otherwise the value must lie between 0 and Hoechstbetrag and have at
    /// most two decimals: 12.30 passes, but 12.345 fails because rounding gives 12.35.
    /// </summary>
    private static bool SonderbetragGueltig(decimal? wert) =>
        wert is null || wert >= 0m && wert <= Hoechstbetrag && wert == decimal.Round(wert.Value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Checks row 49 and the related header data. The format checks always run, while the checks
    /// for evidence, assessment and month only run when the credited amount is above zero.
    /// </summary>
    private static void SondervorauszahlungPruefen(UStVaFormularStand stand, List<string> fehler)
    {
        var sonder = stand.Zeilen.Single(z => z.Zeile == 49).Steuer;
        if (!SonderbetragGueltig(sonder))
            fehler.Add("Die angerechnete Sondervorauszahlung (Zeile 49 / Kz 39) muss ein nicht negativer Betrag mit höchstens zwei Nachkommastellen bis 999.999.999.999 EUR sein. Originaleingaben werden nicht still gerundet.");

        var kopf = stand.Kopf;
        if (kopf is null)
        {
            // A null amount compares as not greater than 0, so an empty row 49 produces no message
            // here.
            if (sonder > 0m)
                fehler.Add("Für die Sondervorauszahlung fehlen Festsetzung und Nachweis des letzten begünstigten Voranmeldungszeitraums.");
            return;
        }

        if (!SonderbetragGueltig(kopf.FestgesetzteSondervorauszahlung))
            fehler.Add("Die festgesetzte Sondervorauszahlung muss ein nicht negativer, begrenzter Centbetrag sein.");
        if (kopf.LetzterDauerfristMonat is { } monat && (monat < 1 || monat > 12))
            fehler.Add("Der letzte begünstigte Monat für die Sondervorauszahlung muss zwischen 1 und 12 liegen.");
        var nachweis = kopf.SondervorauszahlungNachweis ?? string.Empty;
        // Line breaks and tabs are allowed in the evidence text, and any other control character
        // is reported.
        if (nachweis.Length > 12000 || nachweis.Any(c => char.IsControl(c) && c is not '\r' and not '\n' and not '\t'))
            fehler.Add("Der Nachweis der Sondervorauszahlung darf höchstens 12000 Zeichen und keine ungültigen Steuerzeichen enthalten.");

        // Null and zero both end the check here, so an absent special prepayment needs no
        // assessment, evidence or month.
        if (!(sonder > 0m))
            return;
        if (kopf.FestgesetzteSondervorauszahlung is null)
            fehler.Add("Für die Anrechnung der Sondervorauszahlung die wirksame Festsetzung 2026 ausdrücklich eintragen. Ein DFV-Entwurf oder eine Bankzahlung ersetzt die Festsetzung nicht.");
        else if (sonder > kopf.FestgesetzteSondervorauszahlung)
            fehler.Add("Die Anrechnung der Sondervorauszahlung (Kz 39) übersteigt die bestätigte Festsetzung 2026.");
        if (string.IsNullOrWhiteSpace(nachweis))
            fehler.Add("Die Festsetzung der Sondervorauszahlung und den letzten begünstigten Voranmeldungszeitraum mit einem Nachweis belegen; bei Einstellung, Verzicht oder Widerruf den Anlass erläutern.");
        if (kopf.LetzterDauerfristMonat is null)
            fehler.Add("Für die Sondervorauszahlung den letzten begünstigten Monat angeben, grundsätzlich Dezember; bei Einstellung, Verzicht oder Widerruf gilt der letzte Zeitraum mit Dauerfristverlängerung (§ 48 Absatz 4 UStDV).");
        else if (kopf.LetzterDauerfristMonat is >= 1 and <= 12)
        {
            // Converts the period into a month range. For example, quarter 2 covers months 4 to 6,
            // and monthly period 5 covers month 5 only. The stated last month must fall inside
            // this range.
            int von = stand.Zeitraum == UStVAZeitraum.Monatlich ? stand.Periode : (stand.Periode - 1) * 3 + 1;
            int bis = stand.Zeitraum == UStVAZeitraum.Monatlich ? stand.Periode : stand.Periode * 3;
            if (kopf.LetzterDauerfristMonat < von || kopf.LetzterDauerfristMonat > bis)
                fehler.Add("Die Sondervorauszahlung gehört in den letzten begünstigten Voranmeldungszeitraum. Der angegebene Monat liegt außerhalb dieser Voranmeldung.");
        }
    }

    /// <summary>
    /// Throws instead of returning a message. Pruefen turns the exception text into a message,
    /// while Erstellen and Neuberechnen let it propagate. Only the year 2026 is accepted, with
    /// months 1 to 12 or quarters 1 to 4.
    /// </summary>
    private static void PruefePeriode(int jahr, int periode, UStVAZeitraum zeitraum)
    {
        if (jahr != 2026) throw new ArgumentOutOfRangeException(nameof(jahr), "Der amtliche Formularstand ist ausschließlich für 2026 verfügbar.");
        if (zeitraum is not (UStVAZeitraum.Monatlich or UStVAZeitraum.Vierteljaehrlich)) throw new ArgumentOutOfRangeException(nameof(zeitraum));
        if (periode < 1 || periode > (zeitraum == UStVAZeitraum.Monatlich ? 12 : 4))
            throw new ArgumentOutOfRangeException(nameof(periode), "Monat 1–12 oder Quartal 1–4 auswählen.");
    }
}
