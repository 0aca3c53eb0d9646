// German § 18(3) UStG annual return, form version »USt 2 A 2026« of 29 Dec 2025.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace BribeRio.SharedModels.Tax.UStJahr;

/// <summary>
/// Builds, recalculates, validates and stores the 2026 annual VAT return state held in
/// UStJahrFormularStand, with every field described by the Katalog dictionary keyed by field id.
/// Erstellen creates one empty field per catalog entry and runs Neuberechnen, which normalizes
/// inputs, records warnings in Hinweise, clears and recomputes the derived rows, and then lets
/// UStJahrAbstimmung2026 add its reconciliation. Pruefen and Deserialisieren both recalculate a
/// JSON round-trip copy, so the stored values are compared rather than overwritten, and any
/// difference is reported as stale. StrukturPruefen has to pass before any lookup by field id,
/// because later code indexes Katalog and the field maps without checking that the id exists.
/// </summary>
public static class UStJahrFormular2026
{
    /// <summary>
    /// StrukturPruefen compares this ordinally, so a stored state carrying any other value is
    /// rejected as unknown.
    /// </summary>
    public const string FormularVersion = "USt2A-2026-2025-12-29";
    public const string Quelle = "https://www.bundesfinanzministerium.de/Content/DE/Downloads/BMF_Schreiben/Steuerarten/Umsatzsteuer/2025-12-29-muster-USt-erklaerung-2026.pdf";

    /// <summary>
    /// Any year other than 2026 throws; the returned state has one empty field per catalog entry
    /// and has already been recalculated, so its derived rows and Hinweise are filled.
    /// </summary>
    public static UStJahrFormularStand Erstellen(int jahr = 2026)
    {
        if (jahr != 2026) throw new ArgumentOutOfRangeException(nameof(jahr), "Der amtliche Jahresformularstand ist ausschließlich für 2026 verfügbar.");
        var stand = new UStJahrFormularStand { Jahr = jahr, FormularVersion = FormularVersion, Felder = Katalog.Keys.Select(id => new UStJahrFormularFeld { Id = id }).ToList() };
        Neuberechnen(stand);
        return stand;
    }

    /// <summary>
    /// Mutates the state in place. It throws InvalidDataException through StrukturPruefen on a
    /// broken structure, rebuilds Hinweise, normalizes inputs, validates them and then recomputes
    /// all derived fields; the totals read the normalized amounts, and the final size check runs on
    /// the computed ones.
    /// </summary>
    public static void Neuberechnen(UStJahrFormularStand stand)
    {
        ArgumentNullException.ThrowIfNull(stand);
        StrukturPruefen(stand);
        // Hinweise starts empty on every call, so earlier hints, including those added by
        // Deserialisieren, do not survive a recalculation.
        stand.Hinweise = [];
        // The map holds the same field objects as stand.Felder, so every assignment made through
        // it changes the state itself.
        var felder = stand.Felder.ToDictionary(f => f.Id, StringComparer.Ordinal);
        foreach (var f in stand.Felder)
        {
            var d = Katalog[f.Id];
            f.Text = f.Text.Trim();
            // A parseable date is rewritten into the field's format, or ddMMyyyy if the field has
            // none; for example "1.3.2026" on a ddMMyyyy field becomes "01032026". Text that
            // cannot be parsed is left as it is for EingabenPruefen to flag.
            if (d.Datentyp == "date" && TryDatum(f.Text, d.Datumsformat, out var datum)) f.Text = datum.ToString(d.Datumsformat ?? "ddMMyyyy", Invariant);
            // Computed fields and the prepayment row 125 are skipped because their amounts are
            // overwritten further down.
            if (d.IstBerechnet || f.Id == "U26_125_T") continue;
            // Basis amounts are cut toward zero to whole euros: 1234.99 becomes 1234 and -5.7
            // becomes -5.
            if (f.Betrag is { } b && d.Datentyp == "basis") f.Betrag = decimal.Truncate(b);
            // Money amounts are rounded to cents with midpoints away from zero: 0.125 becomes 0.13
            // and -0.125 becomes -0.13.
            if (f.Betrag is { } m && d.Datentyp == "money") f.Betrag = Cent(m);
        }
        // Validation runs after normalization, so an input that differs from its prefill only by
        // rounding counts as unchanged.
        EingabenPruefen(stand);
        // Blank and ordinally duplicate notes are dropped; these notes are informational, while
        // those on the next line block.
        foreach (var text in stand.QuellHinweise.Where(q => !string.IsNullOrWhiteSpace(q)).Distinct(StringComparer.Ordinal)) Melde(stand, "Quellhinweis", text, sperrend: false);
        foreach (var text in stand.SperrendeQuellHinweise.Where(q => !string.IsNullOrWhiteSpace(q)).Distinct(StringComparer.Ordinal)) Melde(stand, "Anlagenquelle", text, sperrend: true);

        // Clearing first means that, if the early return below is taken, no stale totals remain in
        // the computed fields.
        foreach (var f in stand.Felder.Where(f => Katalog[f.Id].IstBerechnet)) f.Betrag = null;
        // Row 125 comes from the reconciliation rather than from user input and may be null; that
        // null carries through to row 126.
        felder["U26_125_T"].Betrag = UStJahrAbstimmung2026.BerechneVorauszahlungssoll(stand);
        BetragPruefen(stand, felder["U26_125_T"], Katalog["U26_125_T"]);
        stand.Jahresumsatzsteuer = stand.Abschlusszahlung = null;
        // Any oversize amount, whether from input or from row 125, stops the calculation and
        // leaves every computed field and both result properties null.
        if (stand.Hinweise.Any(h => h.Code == "Betragsgroesse")) return;

        // The helpers address ids as U26_<three-digit row>_<column>; for example, Wert(41) reads
        // "U26_041_T" and treats an empty amount as 0.
        decimal Wert(int row, string spalte = "T") => felder[$"U26_{row:000}_{spalte}"].Betrag ?? 0M;
        void Setze(int row, decimal? wert, string spalte = "T") => felder[$"U26_{row:000}_{spalte}"].Betrag = wert;
        decimal Summe(params int[] rows) => rows.Sum(row => Wert(row));
        // Tax at 19% on the basis column, left unrounded; a null basis gives a null tax, because
        // the nullable product lifts null. A basis of 1000 gives 190.00.
        foreach (var row in new[] { 24, 25, 26, 38, 57, 66 }) Setze(row, felder[$"U26_{row:000}_B"].Betrag * 0.19M);
        // Same scheme at 7%: a basis of 1001 gives 70.07.
        foreach (var row in new[] { 27, 28, 29, 58, 67 }) Setze(row, felder[$"U26_{row:000}_B"].Betrag * 0.07M);
        // Combines the computed rate rows with the self-computed tax rows 33 to 40; empty rows
        // count as 0.
        Setze(41, Summe(24, 25, 26, 27, 28, 29, 33, 35, 37, 38, 39, 40));
        // Row 50 holds the basis-column total of rows 46 to 49.
        Setze(50, Enumerable.Range(46, 4).Sum(row => Wert(row, "B")), "B");
        Setze(62, Summe(57, 58, 60, 61));
        Setze(64, Wert(63));
        Setze(70, Summe(66, 67, 69));
        Setze(74, Summe(71, 72, 73));
        // Row 93 sums the tax column of rows 85 through 92.
        Setze(93, Enumerable.Range(85, 8).Sum(row => Wert(row)));
        // Row 108 is filled in both columns, first the basis total of rows 105 to 107, then their
        // tax total on the next line.
        Setze(108, Enumerable.Range(105, 3).Sum(row => Wert(row, "B")), "B");
        Setze(108, Enumerable.Range(105, 3).Sum(row => Wert(row)));
        // Rows 109 to 113 copy the subtotals of rows 41, 62, 64, 70 and 74 into the summary block.
        Setze(109, Wert(41)); Setze(110, Wert(62)); Setze(111, Wert(64)); Setze(112, Wert(70)); Setze(113, Wert(74));
        Setze(114, Summe(109, 110, 111, 112, 113));
        Setze(115, Wert(93));
        Setze(116, Wert(108, "B"));
        // For example, row 114 at 1900, row 115 at 600 and row 116 at 100 give 1200.
        Setze(117, Wert(114) - Wert(115) - Wert(116));
        Setze(118, Wert(108));
        Setze(122, Summe(117, 118, 119, 120, 121));
        // The UN26 row 18 amount is credited only when Anlage UN is attached; otherwise row 123 is
        // 0.
        Setze(123, stand.AnlageUnBeifuegen ? felder["UN26_018_T"].Betrag ?? 0M : 0M);
        Setze(124, Wert(122) - Wert(123));
        // Closing payment equals row 124 minus row 125, for example 1200 - 900 = 300; it stays
        // null while row 125 is null, and a negative result is kept as it is.
        Setze(126, felder["U26_125_T"].Betrag is null ? null : Wert(124) - Wert(125));
        // The FV total adds the bases of rows 3 to 13 (eleven rows) only when Anlage FV is
        // attached; otherwise it is null.
        felder["FV26_014_B"].Betrag = stand.AnlageFvBeifuegen ? Enumerable.Range(3, 11).Sum(row => felder[$"FV26_{row:000}_B"].Betrag ?? 0M) : null;
        // These two properties are among the values that RechenwerteAbweichend compares against a
        // fresh recalculation.
        stand.Jahresumsatzsteuer = felder["U26_124_T"].Betrag;
        stand.Abschlusszahlung = felder["U26_126_T"].Betrag;
        UStJahrAbstimmung2026.ErgaenzeAbstimmung(stand);
        // Computed totals can exceed the field width even when every input fits, so they are
        // size-checked last; oversize values are flagged but kept.
        foreach (var f in stand.Felder.Where(f => Katalog[f.Id].IstBerechnet || f.Id == "U26_125_T")) BetragPruefen(stand, f, Katalog[f.Id]);
    }

    /// <summary>
    /// Returns messages, where an empty list means nothing blocks; the passed state is never
    /// changed, because recalculation runs on a copy. With fuerAusgabe, the confirmation and
    /// completeness checks needed before output are added, and duplicate texts are removed.
    /// </summary>
    public static IReadOnlyList<string> Pruefen(UStJahrFormularStand? stand, bool fuerAusgabe = false)
    {
        var fehler = new List<string>();
        if (stand is null) return ["Kein Jahresformularstand vorhanden."];
        // A structural failure returns only its own message, because copying and recalculating
        // would otherwise throw or index missing ids.
        try { StrukturPruefen(stand); } catch (InvalidDataException ex) { return [ex.Message]; }
        var berechnete = Kopie(stand);
        Neuberechnen(berechnete);
        // Only blocking hints become messages; informational notes are ignored here.
        fehler.AddRange(berechnete.Hinweise.Where(h => h.Sperrend).Select(h => h.Text));
        fehler.AddRange(UStJahrFormularVorbelegung.PruefeQuellstand(stand));
        // Catches a state that was edited or saved without recalculation: any amount, normalized
        // text, result or reconciliation comparison that differs from a fresh run.
        if (RechenwerteAbweichend(stand, berechnete)) fehler.Add("Die gespeicherten Rechenwerte oder normalisierten Eingaben sind nicht aktuell. Neu berechnen, prüfen und speichern.");
        if (fuerAusgabe)
        {
            if (!stand.AngabenGeprueft) fehler.Add("Die Jahresangaben wurden noch nicht ausdrücklich geprüft und bestätigt.");
            if (!stand.QuellenVollstaendig) fehler.Add("Die Vollständigkeit der Jahresquellen bzw. manuell erfassten Jahresangaben ist noch nicht bestätigt.");
            if (!stand.SonderfaelleGeprueft) fehler.Add("Die zusätzlichen Jahresfälle sind noch nicht geprüft: Wertabgaben, § 15a, Sonderbesteuerung und Anlagen UN/FV.");
            if (string.IsNullOrWhiteSpace(stand.Pruefvermerk)) fehler.Add("Ein Prüfvermerk zur Jahreserklärung fehlt.");
            AusgabePruefen(stand, fehler);
            // This property is null both when row 125 is null and when an oversize amount stopped
            // the calculation.
            if (stand.Abschlusszahlung is null) fehler.Add("Die Abschlusszahlung ist ohne ein belegtes vollständiges Vorauszahlungssoll noch nicht bestimmbar.");
        }
        return fehler.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Indented JSON using JsonOptionen; Kopie and the comparisons use the same options.
    /// </summary>
    public static string Serialisieren(UStJahrFormularStand stand)
    {
        ArgumentNullException.ThrowIfNull(stand);
        return JsonSerializer.Serialize(stand, JsonOptionen);
    }

    /// <summary>
    /// Throws InvalidDataException for blank input, the JSON literal null, malformed JSON or a
    /// broken structure. Otherwise the stored values are returned unchanged, with Hinweise taken
    /// from a recalculated copy, so the saved numbers are never rewritten here.
    /// </summary>
    public static UStJahrFormularStand Deserialisieren(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException("Der gespeicherte Jahresformularstand ist leer.");
        UStJahrFormularStand stand;
        // The JSON literal null deserializes to null, hence the explicit throw.
        try { stand = JsonSerializer.Deserialize<UStJahrFormularStand>(json, JsonOptionen) ?? throw new InvalidDataException("Leerer Jahresformularstand."); }
        catch (JsonException ex) { throw new InvalidDataException("Der gespeicherte Jahresformularstand ist kein gültiger Datensatz.", ex); }
        StrukturPruefen(stand);
        var rechenprobe = Kopie(stand);
        Neuberechnen(rechenprobe);
        // Hinweise stored in the JSON are discarded and replaced by those of the recalculation.
        stand.Hinweise = rechenprobe.Hinweise;
        foreach (var text in UStJahrFormularVorbelegung.PruefeQuellstand(stand)) Melde(stand, "Quellstand", text, sperrend: true);
        if (RechenwerteAbweichend(stand, rechenprobe))
        {
            // Withdrawing the confirmation forces a new review; Pruefen with fuerAusgabe then
            // reports it.
            stand.AngabenGeprueft = false;
            Melde(stand, "Rechenwert", "Die gespeicherten Rechenwerte sind nicht aktuell. Originalwerte bleiben zur Nachprüfung erhalten; neu berechnen, prüfen und speichern.", sperrend: true);
        }
        // Any blocking hint, whatever its origin, also withdraws the confirmation.
        if (stand.Hinweise.Any(h => h.Sperrend)) stand.AngabenGeprueft = false;
        return stand;
    }

    /// <summary>
    /// Deep copy through a JSON round trip, so recalculating the copy cannot touch the original.
    /// </summary>
    private static UStJahrFormularStand Kopie(UStJahrFormularStand stand) => JsonSerializer.Deserialize<UStJahrFormularStand>(Serialisieren(stand), JsonOptionen)!;
    /// <summary>
    /// Matches fields by id, so both states must hold the same id set, which StrukturPruefen
    /// ensures. Vergleiche are compared by their JSON form, so equal content counts as equal even
    /// across different instances.
    /// </summary>
    static bool RechenwerteAbweichend(UStJahrFormularStand a, UStJahrFormularStand b)
    {
        var andere = b.Felder.ToDictionary(f => f.Id, StringComparer.Ordinal);
        return a.Felder.Any(f => f.Betrag != andere[f.Id].Betrag || f.Text != andere[f.Id].Text)
            || a.Jahresumsatzsteuer != b.Jahresumsatzsteuer
            || a.Abschlusszahlung != b.Abschlusszahlung
            || a.Abstimmung.Vorauszahlungssoll != b.Abstimmung.Vorauszahlungssoll
            || JsonSerializer.Serialize(a.Abstimmung.Vergleiche, JsonOptionen) != JsonSerializer.Serialize(b.Abstimmung.Vergleiche, JsonOptionen);
    }
    /// <summary>
    /// Requires exactly one non-null field per catalog id. The count check alone lets duplicates
    /// through: with catalog ids A, B, C, the fields A, A, B pass the count of 3 but fail the
    /// distinct count of 2.
    /// </summary>
    private static void StrukturPruefen(UStJahrFormularStand s)
    {
        if (s.SchemaVersion != 1 || s.Jahr != 2026 || s.FormularVersion != FormularVersion) throw new InvalidDataException("Unbekannter Jahresformularstand: Unterstützt werden Schema 1 und USt 2 A 2026.");
        if (s.Felder is null || s.Felder.Any(f => f is null) || s.Felder.Count != Katalog.Count || s.Felder.Any(f => string.IsNullOrWhiteSpace(f.Id) || !Katalog.ContainsKey(f.Id)) || s.Felder.Select(f => f.Id).Distinct(StringComparer.Ordinal).Count() != Katalog.Count)
            throw new InvalidDataException("Die Jahresformularfelder sind unvollständig, unbekannt oder doppelt vorhanden.");
        if (s.QuellHinweise is null || s.SperrendeQuellHinweise is null || s.Belege is null || s.Belege.Any(b => b is null) || s.Abstimmung is null || s.Abstimmung.Voranmeldungen is null || s.Abstimmung.Voranmeldungen.Any(v => v is null) || s.Abstimmung.Vergleiche is null)
            throw new InvalidDataException("Die Jahresquellen oder die UStVA-Abstimmung sind beschädigt.");
    }

    /// <summary>
    /// Per-field checks apply only to user-entered fields, excluding row 125; the cross-field rules
    /// follow. Every hint raised here blocks.
    /// </summary>
    private static void EingabenPruefen(UStJahrFormularStand s)
    {
        var felder = s.Felder.ToDictionary(f => f.Id, StringComparer.Ordinal);
        string Text(string id) => felder[id].Text;
        decimal Wert(string id) => felder[id].Betrag ?? 0M;
        foreach (var f in s.Felder)
        {
            var d = Katalog[f.Id];
            if (!d.IstBerechnet && f.Id != "U26_125_T")
            {
                // && binds tighter than ||: this flags text in an amount field or an amount in a
                // text field.
                if (d.IstBetrag && !string.IsNullOrWhiteSpace(f.Text) || !d.IstBetrag && f.Betrag is not null)
                    Melde(s, "Datentyp", d.Bezeichnung + ": Betrag und Text stehen im falschen Feldtyp.", true, f.Id);
                // Supplement text may contain tabs and line breaks; every other field rejects any
                // control character.
                if (f.Text.Any(c => char.IsControl(c) && (d.Rolle != "supplement_text" || c is not '\t' and not '\n' and not '\r')))
                    Melde(s, "Steuerzeichen", d.Bezeichnung + ": Steuerzeichen sind in Formularfeldern nicht zulässig.", true, f.Id);
                // Hard caps are 12000 characters for supplement text and 2000 otherwise; the
                // catalog's MaximaleZeichen applies as well unless VollwertImNachweis is set.
                if (f.Text.Length > (d.Rolle == "supplement_text" ? 12000 : 2000) || (d.MaximaleZeichen is { } maximum && !d.VollwertImNachweis && f.Text.Length > maximum))
                    Melde(s, "Textlaenge", d.Bezeichnung + ": Die Eingabe ist für das amtliche Feld zu lang.", true, f.Id);
                // Empty text is allowed; otherwise the text must be a key of Options.
                if (d.Datentyp == "choice" && f.Text.Length > 0 && (d.Options is null || !d.Options.ContainsKey(f.Text)))
                    Melde(s, "Auswahl", d.Bezeichnung + ": Bitte eine der amtlichen Auswahlmöglichkeiten verwenden.", true, f.Id);
                if (d.Datentyp == "date" && f.Text.Length > 0 && !DatumGueltig(f.Text, d.Datumsformat))
                    Melde(s, "Datum", d.Bezeichnung + ": Gültiges Datum innerhalb 2026 im Format " + d.Datumsformat + " eintragen.", true, f.Id);
                // "DE123456789" and "DE123456789-00001" pass; lowercase letters or spaces fail.
                if (d.Rolle == "economic_id" && f.Text.Length > 0 && !Regex.IsMatch(f.Text, @"^DE[0-9]{9}(-[0-9]{5})?$"))
                    Melde(s, "WirtschaftsId", "Die Wirtschafts-Identifikationsnummer benötigt DE und neun Ziffern, gegebenenfalls mit fünfstelliger Unterscheidungsnummer.", true, f.Id);
                // Integer fields need positive whole numbers, so 0, -1 and 2.5 all fail.
                if (d.Datentyp == "integer" && f.Betrag is { } ganzzahl && (ganzzahl <= 0 || decimal.Truncate(ganzzahl) != ganzzahl))
                    Melde(s, "Ganzzahl", d.Bezeichnung + ": Eine positive ganze Zahl eintragen.", true, f.Id);
                BetragPruefen(s, f, d);
                // Compared with the normalized prefill: on a money field, a prefill of 100.004 and
                // an input of 100.00 count as unchanged, so no reason is needed.
                if (f.VorbelegungBetrag is { } beleg && f.Betrag != Normalisiert(beleg, d) && string.IsNullOrWhiteSpace(f.Aenderungsgrund))
                    Melde(s, "Aenderungsgrund", d.Bezeichnung + ": Die Änderung gegenüber der Belegvorbelegung benötigt einen Grund.", true, f.Id);
            }
        }
        var supplementType = Text("U26_023_SUPPLEMENT_TYPE");
        var supplementText = Text("U26_023_SUPPLEMENT_TEXT");
        // Either both the type and the text are given, or neither is.
        if ((supplementType.Length > 0) != (supplementText.Length > 0))
            Melde(s, "ErgaenzendeAngaben", "Ergänzende Angaben zur Steuererklärung benötigen sowohl die Art in Zeile 23 als auch den Text der gesonderten Anlage.", true, "U26_023_SUPPLEMENT_TEXT");
        // Tax numbers are compared after removing whitespace, slashes and hyphens, so
        // "12/345/67890" equals "12 345 67890"; an empty attachment number is not compared.
        foreach (var anlage in new (bool aktiv, string nummer)[] { (s.AnlageUnBeifuegen, "UN26_001_TAX_NUMBER"), (s.AnlageFvBeifuegen, "FV26_001_TAX_NUMBER") })
            if (anlage.aktiv && Text(anlage.nummer).Length > 0 && Regex.Replace(Text(anlage.nummer), "[\\s/-]", "") != Regex.Replace(Text("U26_002_TAX_NUMBER"), "[\\s/-]", ""))
                Melde(s, "AnlagenSteuernummer", "Die Steuernummer einer beigefügten Anlage weicht vom Hauptvordruck ab.", true, anlage.nummer);
        foreach (var row in Enumerable.Range(105, 3))
            foreach (var spalte in new[] { "B", "T" }) if (Wert($"U26_{row:000}_{spalte}") < 0) Melde(s, "VorsteuerberichtigungNegativ", "§ 15a: Nachträglich abziehbare und zurückzuzahlende Beträge jeweils positiv in der passenden Spalte erfassen.", true, $"U26_{row:000}_{spalte}");
        // In these rows the user enters both basis and tax. A nonzero value on one side needs the
        // other side filled, and an explicit 0 satisfies that.
        foreach (var row in new[] { 33, 35, 37, 60, 61, 63, 69, 71, 72, 73 })
        {
            var basis = felder[$"U26_{row:000}_B"].Betrag;
            var steuer = felder[$"U26_{row:000}_T"].Betrag;
            if (basis is { } b && b != 0M && steuer is null) Melde(s, "SteuerFehlt", $"Zeile {row}: Zur erklärten Bemessungsgrundlage fehlt die selbst berechnete Steuer (gegebenenfalls ausdrücklich 0).", true, $"U26_{row:000}_T");
            if (steuer is not null && steuer != 0M && basis is null) Melde(s, "BasisFehlt", $"Zeile {row}: Zur selbst berechneten Steuer fehlt die Bemessungsgrundlage (gegebenenfalls ausdrücklich 0).", true, $"U26_{row:000}_B");
        }
        foreach (var row in new[] { 46, 52, 54 })
            if (Wert($"U26_{row:000}_B") != 0 && string.IsNullOrWhiteSpace(Text($"U26_{row:000}_LEGAL_BASIS"))) Melde(s, "Rechtsgrundlage", $"Zeile {row}: Die gesetzliche Grundlage der Steuerbefreiung fehlt.", true, $"U26_{row:000}_LEGAL_BASIS");
        // The "1" flag and the attachment switch must agree in both directions.
        if ((Text("U26_016_FOREIGN_ENTREPRENEUR") == "1") != s.AnlageUnBeifuegen) Melde(s, "AnlageUn", "Auslandsansässigkeit in Zeile 16 und Beifügen der Anlage UN müssen übereinstimmen.", true);
        if ((Text("U26_017_FISCAL_REPRESENTATIVE") == "1") != s.AnlageFvBeifuegen) Melde(s, "AnlageFv", "Fiskalvertretung in Zeile 17 und Beifügen der Anlage FV müssen übereinstimmen.", true);
        // For UN, the tax number and economic id fields do not count as content.
        if (!s.AnlageUnBeifuegen && s.Felder.Any(f => Katalog[f.Id].Formular == "UN26" && HatInhalt(f) && Katalog[f.Id].Rolle is not "tax_number" and not "economic_id")) Melde(s, "AnlageUnInhalt", "Angaben zur Anlage UN sind vorhanden, die Anlage ist jedoch nicht zur Ausgabe ausgewählt.", true);
        // Only FV rows 3 and up count, and computed fields such as the row 14 total are ignored.
        if (!s.AnlageFvBeifuegen && s.Felder.Any(f => Katalog[f.Id].Formular == "FV26" && Katalog[f.Id].Zeile >= 3 && !Katalog[f.Id].IstBerechnet && HatInhalt(f))) Melde(s, "AnlageFvInhalt", "Vertretene Unternehmer sind erfasst, die Anlage FV ist jedoch nicht zur Ausgabe ausgewählt.", true);
        if (Wert("UN26_018_T") < 0) Melde(s, "AnrechnungNegativ", "Die bereits entrichtete Beförderungseinzelsteuer in Anlage UN darf nicht negativ sein.", true, "UN26_018_T");
        PeriodenPruefen(s, felder);
    }

    /// <summary>
    /// Runs only for output and appends plain messages to fehler instead of hints.
    /// </summary>
    private static void AusgabePruefen(UStJahrFormularStand s, List<string> fehler)
    {
        var felder = s.Felder.ToDictionary(f => f.Id, StringComparer.Ordinal);
        string Text(string id) => felder[id].Text;
        void Pflicht(string id) { if (string.IsNullOrWhiteSpace(Text(id))) fehler.Add(Katalog[id].Bezeichnung + " fehlt."); }
        foreach (var id in new[] { "U26_001_TAX_OFFICE", "U26_002_TAX_NUMBER", "U26_005_ENTREPRENEUR", "U26_011_CITY" }) Pflicht(id);
        if (Text("U26_008_STREET").Length == 0 && Text("U26_012_PO_BOX").Length == 0) fehler.Add("Straße oder Postfach des Unternehmens fehlt.");
        if (Text("U26_010_POSTAL_CODE").Length == 0 && Text("U26_010_FOREIGN_POSTAL_CODE").Length == 0 && Text("U26_012_PO_BOX_POSTAL_CODE").Length == 0) fehler.Add("Postleitzahl des Unternehmens fehlt.");
        if (s.AnlageUnBeifuegen) { Pflicht("U26_013_COUNTRY"); Pflicht("UN26_017_REFUND_REQUESTED"); }
        // The tax method becomes mandatory once any U26 amount in rows 24 to 40 is nonzero.
        if (s.Felder.Any(f => Katalog[f.Id].Formular == "U26" && Katalog[f.Id].Zeile is >= 24 and <= 40 && (f.Betrag ?? 0M) != 0) && Text("U26_021_TAX_METHOD").Length == 0) fehler.Add("Die Besteuerungsart (Soll-/Istbesteuerung) in Zeile 21 fehlt.");
        // A nonzero § 15a amount in either column needs its object-type flag in rows 96 to 98 set
        // to "1".
        foreach (var (row, art) in new[] { (105, "U26_096_PROPERTY_CHANGED"), (106, "U26_097_ASSETS_CHANGED"), (107, "U26_098_ONCE_CHANGED") })
            if (((felder[$"U26_{row:000}_B"].Betrag ?? 0M) != 0 || (felder[$"U26_{row:000}_T"].Betrag ?? 0M) != 0) && Text(art) != "1") fehler.Add($"§ 15a: Zur Berichtigung in Zeile {row} fehlt die Angabe zur entsprechenden Objektart.");
        if (s.AnlageFvBeifuegen)
        {
            Pflicht("FV26_001_ENTREPRENEUR");
            var nummern = new HashSet<decimal>();
            // FV rows 3 to 13 with no content are skipped; each filled row needs a name, an
            // address, a basis and a running number unused by the earlier rows.
            foreach (var row in Enumerable.Range(3, 11))
            {
                var prefix = $"FV26_{row:000}_";
                if (!s.Felder.Any(f => f.Id.StartsWith(prefix, StringComparison.Ordinal) && HatInhalt(f))) continue;
                foreach (var feld in new[] { "NAME", "ADDRESS" }) Pflicht(prefix + feld);
                if (felder[prefix + "NUMBER"].Betrag is not { } nummer || !nummern.Add(nummer)) fehler.Add($"Anlage FV, Zeile {row}: Laufende Nummer fehlt oder ist doppelt.");
                if (felder[prefix + "B"].Betrag is null) fehler.Add($"Anlage FV, Zeile {row}: Bemessungsgrundlage fehlt.");
            }
        }
    }

    /// <summary>
    /// Checks up to two ddMM periods in rows 19 and 20, completed to 2026, which must be in order
    /// and must not overlap. If every entered period is valid and the target source is UstVa2026,
    /// the reconciliation months must run from the earliest start month to the latest end month, or
    /// cover the whole year when no period is given.
    /// </summary>
    private static void PeriodenPruefen(UStJahrFormularStand s, Dictionary<string, UStJahrFormularFeld> felder)
    {
        DateTime? previousEnd = null;
        var zeitraeume = new List<(DateTime Start, DateTime Ende)>();
        var vollstaendigeZeitraeume = true;
        foreach (var (row, second) in new[] { (19, 1), (20, 2) })
        {
            var start = felder[$"U26_{row:000}_PERIOD{second}_START"].Text;
            var end = felder[$"U26_{row:000}_PERIOD{second}_END"].Text;
            if (start.Length == 0 && end.Length == 0) continue;
            // The second period is still parsed and checked after this hint; only the month
            // comparison is suppressed.
            if (second == 2 && zeitraeume.Count == 0) { Melde(s, "Unternehmerzeitraum", "Ein zweiter Zeitraum der Unternehmereigenschaft benötigt den ersten Zeitraum in Zeile 19.", true); vollstaendigeZeitraeume = false; }
            if (!TryDatum(start, "ddMM", out var von) || !TryDatum(end, "ddMM", out var bis))
            {
                Melde(s, "Unternehmerzeitraum", $"Zeile {row}: Beginn und Ende der Unternehmereigenschaft vollständig angeben.", true);
                vollstaendigeZeitraeume = false;
                continue;
            }
            // A period must start after the previous end: after 0101–3006, a start of 3006
            // overlaps, while 0107 passes.
            if (bis < von || previousEnd is { } p && von <= p) { Melde(s, "Unternehmerzeitraum", "Die Zeiträume der Unternehmereigenschaft sind vertauscht oder überlappen sich.", true); vollstaendigeZeitraeume = false; continue; }
            previousEnd = bis;
            zeitraeume.Add((von, bis));
        }
        if (vollstaendigeZeitraeume && s.Abstimmung.Sollquelle == UStJahrSollquelleArt.UstVa2026)
        {
            // For example, periods 15 March–30 June and 1 September–31 December give expected
            // months 3 to 12.
            var erwarteterErsterMonat = zeitraeume.Count == 0 ? 1 : zeitraeume.Min(z => z.Start.Month);
            var erwarteterLetzterMonat = zeitraeume.Count == 0 ? 12 : zeitraeume.Max(z => z.Ende.Month);
            if (s.Abstimmung.ErsterMonat != erwarteterErsterMonat || s.Abstimmung.LetzterMonat != erwarteterLetzterMonat)
                Melde(s, "Voranmeldungszeitraum", $"Der Voranmeldungszeitraum der Abstimmung muss die erklärte Unternehmereigenschaft von Monat {erwarteterErsterMonat} bis {erwarteterLetzterMonat} abdecken. Ohne Zeitraumangabe in Zeilen 19/20 gilt das volle Kalenderjahr.", true);
        }
    }

    /// <summary>
    /// Counts the integer digits of the amount, plus one for a minus sign, and compares them with
    /// the smallest euro digit count among the field's placements, or 12 when there is none; for
    /// example, -12345.67 needs 6 and fails against 5 boxes.
    /// </summary>
    private static void BetragPruefen(UStJahrFormularStand s, UStJahrFormularFeld f, UStJahrFeldDefinition d)
    {
        if (f.Betrag is not { } wert) return;
        var digitsBeforeDecimal = decimal.Truncate(Math.Abs(wert)).ToString("0", Invariant).Length + (wert < 0 ? 1 : 0);
        var verfuegbar = d.Platzierungen.Where(p => p.EuroZiffern.Count > 0).Select(p => p.EuroZiffern.Count).DefaultIfEmpty(12).Min();
        if (digitsBeforeDecimal > verfuegbar || Math.Abs(wert) > 999_999_999_999M) Melde(s, "Betragsgroesse", d.Bezeichnung + ": Der Betrag passt einschließlich Vorzeichen nicht in das amtliche Formularfeld.", true, f.Id);
    }

    private static bool DatumGueltig(string text, string? format) { return TryDatum(text, format, out _); }
    /// <summary>
    /// Accepts four full-date formats in the invariant culture, for the year 2026 only. ddMM fields
    /// also accept a day and month without a year: "0103" becomes "01032026", and "1.3." becomes
    /// "1.3.2026".
    /// </summary>
    internal static bool TryDatum(string text, string? format, out DateTime datum)
    {
        datum = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var formate = new[] { "ddMMyyyy", "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd" };
        if (DateTime.TryParseExact(text, formate, Invariant, DateTimeStyles.None, out datum)) return datum.Year == 2026;
        if (format != "ddMM") return false;
        var voll = Regex.IsMatch(text, "^[0-9]{4}$") ? text + "2026" : text.TrimEnd('.') + ".2026";
        return DateTime.TryParseExact(voll, new[] { "ddMMyyyy", "dd.MM.yyyy", "d.M.yyyy" }, Invariant, DateTimeStyles.None, out datum) && datum.Year == 2026;
    }

    /// <summary>
    /// Mirrors the normalization in Neuberechnen, so the prefill comparison uses the same rules as
    /// the stored input.
    /// </summary>
    private static decimal Normalisiert(decimal wert, UStJahrFeldDefinition d)
        => d.Datentyp == "basis" ? decimal.Truncate(wert)
            : d.Datentyp == "money" ? Cent(wert)
            : wert;

    /// <summary>
    /// Whitespace-only text counts as empty.
    /// </summary>
    private static bool HatInhalt(UStJahrFormularFeld f) => f.Betrag is not null || !string.IsNullOrWhiteSpace(f.Text);
    private static decimal Cent(decimal wert) => decimal.Round(wert, 2, MidpointRounding.AwayFromZero);
    private static void Melde(UStJahrFormularStand s, string code, string text, bool sperrend, string feldId = "") => s.Hinweise.Add(new UStJahrHinweis { Code = code, Text = text, Sperrend = sperrend, FeldId = feldId });
    private static readonly JsonSerializerOptions JsonOptionen = new() { WriteIndented = true, MaxDepth = 96 };
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// Built once when the type is initialized; a duplicate id in UStJahrFormularKatalog2026.Felder
    /// would make ToDictionary throw at that point.
    /// </summary>
    private static readonly Dictionary<string, UStJahrFeldDefinition> Katalog = UStJahrFormularKatalog2026.Felder.ToDictionary(f => f.Id, StringComparer.Ordinal);
}
