/*
 * Checks structured tax data for a fixed asset, held as JSON on a receipt, and uses it for
 * acquisition and yearly use figures. Parse checks the raw JSON shape and then passes the
 * deserialized record to Pruefe for the semantic rules. BerechneErwerb and BerechneNutzung each
 * run Pruefe again before computing anything. When a rule fails they return an error text in place
 * of figures. Shared helpers bound quotas to 0–100 with four decimals and amounts to cents, and
 * they round half away from zero.
 */
using System.Text.Json;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Deterministische Regeln für anlagenbezogene Steuerdaten. Steuerfolgen
/// erfordern strukturierte, geprüfte Zuordnungen und Jahreskennzahlen.
/// </summary>
public static class AnlageSteuerdatenRegeln
{
    /// <summary>Maximaler verarbeiteter Einzelbetrag (höchstens zwölf Eurostellen).</summary>
    public static readonly decimal MaxBetrag = 999_999_999_999.99m;

    /// <summary>
    /// Erwerbsstichtag für die Anlagenzuordnung: bei vorhandenen Anlagensteuerangaben
    /// das Lieferdatum, ersatzweise und sonst das Rechnungsdatum.
    /// </summary>
    public static DateTime? Erwerbsstichtag(BelegModel? beleg)
        => beleg is null ? null
        : beleg.AnlageSteuerdatenJson is null ? TaxDatum.OderNull(beleg.Rechnungsdatum)
        : TaxDatum.OderNull(beleg.Lieferdatum) ?? TaxDatum.OderNull(beleg.Rechnungsdatum);

    /// <summary>
    /// Required keys are checked on the raw JSON because deserialization turns a missing decimal
    /// quota into 0, which would look the same as an explicitly confirmed zero quota.
    /// </summary>
    public static AnlageSteuerdatenPruefung Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Fehler("Betriebsvermögens- und Umsatzsteuerzuordnung fehlen.");
        try
        {
            // Nesting deeper than 16 levels makes parsing throw a JsonException, which the catch
            // below turns into an error result.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
            // Case-insensitive deserialization would merge fields like "Nachweis" and "nachweis"
            // into one property, so any such duplicate at any depth is rejected here.
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !EindeutigeFelder(doc.RootElement))
                return Fehler("Anlagensteuerangaben müssen ein Objekt mit eindeutig benannten Feldern enthalten.");
            // Key lookup ignores case so that it matches the deserializer's
            // PropertyNameCaseInsensitive option.
            var vorhanden = doc.RootElement.EnumerateObject().Select(p => p.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (new[] { "SchemaVersion", "Gueterart", "Vermoegenszuordnung", "UmsatzsteuerZuordnung",
                "BetrieblicheNutzungProzent", "VorsteuerAbzugBetrieblichProzent", "Zuordnungsdatum", "Nachweis" }
                .Any(n => !vorhanden.Contains(n)))
                return Fehler("Pflichtangaben zur Anlagenzuordnung fehlen; eine fehlende Quote ist keine bestätigte Nullquote.");
            // Year entries are checked only when Jahre is an array; a null list passes this loop
            // and is rejected later by Pruefe.
            foreach (var eigenschaft in doc.RootElement.EnumerateObject())
                if (string.Equals(eigenschaft.Name, "Jahre", StringComparison.OrdinalIgnoreCase)
                    && eigenschaft.Value.ValueKind == JsonValueKind.Array)
                    foreach (var jahr in eigenschaft.Value.EnumerateArray())
                    {
                        if (jahr.ValueKind != JsonValueKind.Object)
                            return Fehler("Jedes Nutzungsjahr benötigt eine eigene bestätigte Zuordnung.");
                        var namen = jahr.EnumerateObject().Select(p => p.Name)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
                        // Each year must name these keys for the same reason as the top-level
                        // check, since an absent quota would deserialize as 0.
                        if (!namen.Contains("Jahr") || !namen.Contains("BetrieblicheNutzungProzent")
                            || !namen.Contains("Bewertung"))
                            return Fehler("Jahr, jährliche Nutzungsquote und Bewertungsmethode müssen ausdrücklich angegeben sein.");
                    }
            var daten = JsonSerializer.Deserialize<AnlageSteuerdaten>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true, MaxDepth = 16 });
            return daten is null ? Fehler("Anlagensteuerangaben fehlen.") : Pruefe(daten);
        }
        catch (JsonException)
        {
            return Fehler("Anlagensteuerangaben enthalten ungültiges JSON.");
        }
        catch (NotSupportedException)
        {
            return Fehler("Das Format der Anlagensteuerangaben wird nicht unterstützt.");
        }
    }

    /// <summary>
    /// Applies the rules in order and returns the first failure. It also covers records built in
    /// code rather than parsed.
    /// </summary>
    public static AnlageSteuerdatenPruefung Pruefe(AnlageSteuerdaten daten)
    {
        if (daten is null || daten.SchemaVersion != 1)
            return Fehler("Die Version der Anlagensteuerangaben wird nicht unterstützt.");
        // The zero (default) value of either assignment enum counts as "not chosen", even though
        // Enum.IsDefined accepts it.
        if (!Enum.IsDefined(typeof(AnlageGueterart), daten.Gueterart)
            || !Enum.IsDefined(typeof(AnlageVermoegenszuordnung), daten.Vermoegenszuordnung)
            || !Enum.IsDefined(typeof(AnlageUmsatzsteuerZuordnung), daten.UmsatzsteuerZuordnung)
            || daten.Vermoegenszuordnung == default
            || daten.UmsatzsteuerZuordnung == default)
            return Fehler("Betriebsvermögens- und Umsatzsteuerzuordnung müssen ausdrücklich gewählt werden.");
        // For example, 33.3333 passes, while 33.33333 or 100.5 fails.
        if (!Quote(daten.BetrieblicheNutzungProzent)
            || !Quote(daten.VorsteuerAbzugBetrieblichProzent))
            return Fehler("Nutzungs- und Vorsteuerquote müssen zwischen 0 und 100 mit höchstens vier Nachkommastellen liegen.");
        // The year bound rejects default or placeholder dates such as DateTime.MinValue.
        if (daten.Zuordnungsdatum is null || daten.Zuordnungsdatum.Value.Year < 1900 || string.IsNullOrWhiteSpace(daten.Nachweis))
            return Fehler("Zuordnungsdatum und Nachweis der ursprünglichen Entscheidung fehlen.");
        // Null items are checked before grouping because j.Jahr would throw on them; an empty list
        // passes.
        if (daten.Jahre is null || daten.Jahre.Any(j => j is null) || daten.Jahre.GroupBy(j => j.Jahr).Any(g => g.Count() > 1))
            return Fehler("Die Nutzungsjahre fehlen oder sind mehrfach vorhanden.");
        // For non-land assets the switch rejects NotwendigesBV at 50 or less, GewillkuertesBV
        // below 10 or above 50, and Privatvermoegen above 50. Any other value, such as
        // GepruefterGrundstuecksanteil, is also rejected. So q = 50 fails for NotwendigesBV but
        // passes for GewillkuertesBV.
        var q = daten.BetrieblicheNutzungProzent;
        // Land must use the checked plot-share assignment and carry all three checked non-negative
        // cent amounts that BerechneErwerb reads without further null checks.
        if (daten.Gueterart == AnlageGueterart.Grundstueck)
        {
            if (daten.Vermoegenszuordnung != AnlageVermoegenszuordnung.GepruefterGrundstuecksanteil
                || !Geld(daten.GepruefteAnschaffungskosten)
                || !Geld(daten.GepruefteAbziehbareVorsteuer)
                || !Geld(daten.GepruefteAnschaffungskostenNetto))
                return Fehler("Grundstücke erfordern getrennt geprüfte Anschaffungskosten des betrieblichen Grundstücksteils und abziehbare Vorsteuer; keine pauschale Vollzuordnung.");
        }
        else if (daten.Vermoegenszuordnung switch
            {
                AnlageVermoegenszuordnung.NotwendigesBV => q <= 50m,
                AnlageVermoegenszuordnung.GewillkuertesBV => q < 10m || q > 50m,
                AnlageVermoegenszuordnung.Privatvermoegen => q > 50m,
                _ => true,
            })
            return Fehler("Die ertragsteuerliche Erstzuordnung passt nicht zur belegten betrieblichen Nutzung (R 4.2 EStR).");
        // This rule also applies to land, so a land share under 10 percent needs the Keine VAT
        // assignment.
        if (q < 10m && daten.UmsatzsteuerZuordnung != AnlageUmsatzsteuerZuordnung.Keine)
            return Fehler("Unter 10 Prozent Unternehmensnutzung ist der Gegenstand umsatzsteuerlich nicht zuordnungsfähig (§ 15 Abs. 1 UStG).");
        return new AnlageSteuerdatenPruefung { Daten = daten };
    }

    public static bool IstBetriebsvermoegen(AnlageSteuerdaten daten)
        => daten.Vermoegenszuordnung is AnlageVermoegenszuordnung.NotwendigesBV
            or AnlageVermoegenszuordnung.GewillkuertesBV or AnlageVermoegenszuordnung.GepruefterGrundstuecksanteil;

    /// <summary>
    /// Prüft, dass die gespeicherte steuerliche Entscheidung mit den
    /// Pflicht-Belegkennzahlen derselben Anlage denselben Nutzungs- und
    /// Vorsteuerzustand dokumentiert. Bereits leere bzw. gleiche Kennzahlen
    /// werden toleriert.
    /// </summary>
    public static string? PruefeBelegquoten(AnlageSteuerdaten daten, decimal? betrieblicherAnteilProzent,
        decimal? vorsteuerAbzugBetrieblichProzent)
        => betrieblicherAnteilProzent is not null && betrieblicherAnteilProzent.Value != daten.BetrieblicheNutzungProzent
            || vorsteuerAbzugBetrieblichProzent is not null && vorsteuerAbzugBetrieblichProzent.Value != daten.VorsteuerAbzugBetrieblichProzent
            ? "Die Belegquoten widersprechen der dokumentierten Anlagenzuordnung."
            : null;

    /// <summary>Berechnet Anschaffungskosten und abziehbare Vorsteuer des Anlagenerwerbs.</summary>
    public static AnlageErwerbErgebnis BerechneErwerb(decimal netto, decimal steuer, decimal brutto,
        AnlageSteuerdaten daten, bool vorsteuerAbziehbar = true)
    {
        // Validation is repeated so that the method never computes with an unchecked record.
        var pruefung = Pruefe(daten);
        if (!pruefung.IstBerechenbar) return new AnlageErwerbErgebnis { Fehler = pruefung.Fehler };
        // Negative amounts are allowed within ±MaxBetrag but must be whole cents.
        if (!Betrag(netto) || !Betrag(steuer) || !Betrag(brutto))
            return new AnlageErwerbErgebnis { Fehler = "Anlagenbeträge müssen Centbeträge mit höchstens zwölf Eurostellen sein." };
        // One cent of tolerance is allowed: 100 + 19 against 119.01 passes, against 118.98 fails.
        // Nonzero net and tax must share the sign of gross.
        if (Math.Abs(netto + steuer - brutto) > 0.01m || Math.Abs(steuer) > Math.Abs(brutto)
            || (netto != 0m && Math.Sign(netto) != Math.Sign(brutto))
            || (steuer != 0m && Math.Sign(steuer) != Math.Sign(brutto)))
            return new AnlageErwerbErgebnis { Fehler = "Netto, Umsatzsteuer und Brutto der Anlagenanschaffung sind nicht schlüssig." };
        var anteil = daten.BetrieblicheNutzungProzent / 100m;
        // Passing vorsteuerAbziehbar = false zeroes the quota, so no input VAT is deducted on
        // either path.
        var vorsteuerQuote = vorsteuerAbziehbar ? daten.VorsteuerAbzugBetrieblichProzent / 100m : 0m;
        // Net costs default to the net amount; only the land path replaces it.
        decimal vorsteuer, kosten, kostenNetto = netto;
        if (daten.Gueterart == AnlageGueterart.Grundstueck)
        {
            // The checked land values are validated as magnitudes and get the sign of gross
            // further down.
            vorsteuer = daten.GepruefteAbziehbareVorsteuer!.Value;
            kosten = daten.GepruefteAnschaffungskosten!.Value;
            kostenNetto = daten.GepruefteAnschaffungskostenNetto!.Value;
            // The deductible cap is |tax| × business share × quota. For example, tax 19,000, share
            // 40 percent and quota 100 percent give at most 7,600.
            var maximal = daten.UmsatzsteuerZuordnung == AnlageUmsatzsteuerZuordnung.Keine
                ? 0m : Rund(Math.Abs(steuer) * anteil * vorsteuerQuote);
            // The land figures must fit inside the purchase. The non-deductible tax left in the
            // costs (kosten − kostenNetto) may not exceed the tax not deducted.
            if (vorsteuer > maximal || kosten + vorsteuer > Math.Abs(brutto)
                || kostenNetto > kosten || kostenNetto > Math.Abs(netto) || kosten - kostenNetto > Math.Abs(steuer) - vorsteuer)
                return new AnlageErwerbErgebnis { Fehler = "Geprüfte Grundstücksteilwerte überschreiten den Erwerb oder den nach § 15 Abs. 1b UStG abziehbaren Betrag." };
            // Math.Sign of a zero gross is 0, so a zero acquisition zeroes all three land figures.
            vorsteuer *= Math.Sign(brutto); kosten *= Math.Sign(brutto); kostenNetto *= Math.Sign(brutto);
        }
        else
        {
            // The deductible fraction depends on the VAT assignment. Full assignment adds the
            // whole private share to business share × quota. Partial assignment uses business
            // share × quota only, and Keine gives 0. Example: share 60 percent, quota 100 percent,
            // tax 190 gives 190 when fully assigned, or 114 when partial, which leaves costs of
            // 1190 − 114 = 1076.
            decimal abzugsfaehigerAnteil = vorsteuerQuote == 0m ? 0m
                : daten.UmsatzsteuerZuordnung == AnlageUmsatzsteuerZuordnung.Vollstaendig
                    ? anteil * vorsteuerQuote + (1m - anteil)
                    : daten.UmsatzsteuerZuordnung == AnlageUmsatzsteuerZuordnung.NurBetrieblicherAnteil
                        ? anteil * vorsteuerQuote : 0m;
            vorsteuer = Rund(steuer * abzugsfaehigerAnteil);
            kosten = brutto - vorsteuer;
        }
        // For business assets the private capital movement is whatever gross leaves after input
        // VAT and costs. This is zero on the non-land path and the non-business share for land.
        // For private assets it is all of gross minus input VAT.
        var betriebsvermoegen = IstBetriebsvermoegen(daten);
        return new AnlageErwerbErgebnis
        {
            AbziehbareVorsteuer = vorsteuer,
            AnschaffungskostenNetto = kostenNetto,
            Anschaffungskosten = kosten,
            IstBetriebsvermoegen = betriebsvermoegen,
            PrivateKapitalbewegung = betriebsvermoegen ? brutto - vorsteuer - kosten : brutto - vorsteuer,
        };
    }

    /// <summary>
    /// Berechnet für ein Jahr im Betriebsvermögen die private Nutzungsentnahme
    /// (gesondert geprüfter Wert oder privater Anteil an AfA und laufenden
    /// Kosten), im Privatvermögen die betrieblichen Anteile an AfA und laufenden
    /// Kosten. Die Umsatzsteuer auf die private Wertabgabe ergibt sich aus den
    /// bestätigten monatlichen Bemessungsgrundlagen; ohne steuerbare
    /// Wertabgabe müssen diese null sein.
    /// </summary>
    public static AnlageNutzungErgebnis BerechneNutzung(AnlageSteuerdaten daten, int jahr)
    {
        // Runs the same validation as acquisition first, then the per-year rules follow in order.
        var pruefung = Pruefe(daten);
        if (!pruefung.IstBerechenbar) return NutzungFehler(pruefung.Fehler);
        // SingleOrDefault cannot throw here because Pruefe already rejected duplicate years.
        var eintrag = daten.Jahre.SingleOrDefault(j => j.Jahr == jahr);
        if (jahr is < 1900 or > 9998 || eintrag is null)
            return NutzungFehler($"Geprüfte Privatnutzungsangaben für {jahr} fehlen.");
        // The year's quota and valuation are checked again here because Pruefe validates only the
        // top-level quota.
        if (!Quote(eintrag.BetrieblicheNutzungProzent) || !Enum.IsDefined(eintrag.Bewertung)
            || !eintrag.Geprueft || !eintrag.KostenabgleichBestaetigt || string.IsNullOrWhiteSpace(eintrag.Nachweis))
            return NutzungFehler($"Nutzung, Kostenabgleich und Nachweis für {jahr} sind nicht vollständig bestätigt.");
        var betriebsvermoegen = IstBetriebsvermoegen(daten);
        // Private assets with a year's business use above 50 percent are refused rather than
        // reclassified.
        if (!betriebsvermoegen && eintrag.BetrieblicheNutzungProzent > 50m)
            return NutzungFehler("Die erhöhte Nutzung des Privatvermögens erfordert eine gesonderte Einlage und neue Betriebsvermögenszuordnung.");
        // With a partial VAT assignment, the year's quota must equal the original quota exactly.
        if (daten.UmsatzsteuerZuordnung == AnlageUmsatzsteuerZuordnung.NurBetrieblicherAnteil
            && eintrag.BetrieblicheNutzungProzent != daten.BetrieblicheNutzungProzent)
            return NutzungFehler("Die geänderte Nutzung bei Teilzuordnung erfordert eine gesonderte Prüfung nach § 15a UStG.");
        // Each branch fills only its own figures; the others stay zero in the result.
        decimal wert = 0m, afa = 0m, laufendeKosten = 0m;
        // Cars and land held as business assets cannot use the cost-share valuation.
        if (betriebsvermoegen && daten.Gueterart is AnlageGueterart.Kfz or AnlageGueterart.Grundstueck
            && eintrag.Bewertung != AnlageNutzungsbewertung.GepruefterWert)
            return NutzungFehler("Kfz und Grundstücksteile benötigen einen gesondert geprüften ertragsteuerlichen Nutzungswert.");
        if (betriebsvermoegen && eintrag.Bewertung == AnlageNutzungsbewertung.GepruefterWert)
        {
            if (!Geld(eintrag.GepruefterNutzungswert)) return NutzungFehler("Der geprüfte ertragsteuerliche Nutzungswert fehlt oder ist ungültig.");
            wert = eintrag.GepruefterNutzungswert!.Value;
        }
        else
        {
            // Geld(null) is false but Geld(0) is true, so zero totals are accepted only when they
            // are entered explicitly.
            if (!Geld(eintrag.AbschreibungGesamt) || !Geld(eintrag.LaufendeKostenGesamt))
                return NutzungFehler("Die belegte Jahres-AfA und die laufenden Jahreskosten fehlen (auch Null ausdrücklich eintragen).");
            // Private assets report the business share of depreciation and running costs, for
            // example 3000 at 30 percent gives 900. Business assets report the private share as a
            // withdrawal, for example (3000 + 1000) at 80 percent business use gives 800.
            if (!betriebsvermoegen)
            {
                afa = Rund(eintrag.AbschreibungGesamt!.Value * eintrag.BetrieblicheNutzungProzent / 100m);
                laufendeKosten = Rund(eintrag.LaufendeKostenGesamt!.Value * eintrag.BetrieblicheNutzungProzent / 100m);
            }
            else
                wert = Rund((eintrag.AbschreibungGesamt!.Value + eintrag.LaufendeKostenGesamt!.Value)
                    * (1m - eintrag.BetrieblicheNutzungProzent / 100m));
        }
        // Each month must be 1–12 with a non-negative cent base and a rate of 19 or 7. Rate 0 is
        // allowed only with a zero base, and no month may appear twice.
        if (!eintrag.UstPeriodenVollstaendigBestaetigt || eintrag.UstMonate is null
            || eintrag.UstMonate.Any(m => m is null || m.Monat is < 1 or > 12 || !Geld(m.Bemessungsgrundlage)
                || (m.Steuersatz != 19m && m.Steuersatz != 7m && !(m.Steuersatz == 0m && m.Bemessungsgrundlage == 0m)))
            || eintrag.UstMonate.GroupBy(m => m.Monat).Any(g => g.Count() > 1))
            return NutzungFehler("Die vollständigen monatlichen Umsatzsteuer-Bemessungsgrundlagen sind nicht bestätigt oder ungültig.");
        // Private use is taxable only for non-land assets that are fully assigned for VAT with a
        // positive input-VAT quota.
        var ustPflichtig = daten.Gueterart != AnlageGueterart.Grundstueck
            && daten.UmsatzsteuerZuordnung == AnlageUmsatzsteuerZuordnung.Vollstaendig
            && daten.VorsteuerAbzugBetrieblichProzent > 0m;
        // Together with the duplicate check above, twelve entries means every month from 1 to 12
        // is present.
        if (ustPflichtig && eintrag.UstMonate.Count != 12)
            return NutzungFehler("Für die Umsatzsteuer sind alle zwölf Nutzungsmonate einschließlich ausdrücklicher Nullwerte zu erfassen.");
        // Without taxable use the month list may be short or empty, but every base must be zero.
        if (!ustPflichtig && eintrag.UstMonate.Any(m => m.Bemessungsgrundlage != 0m))
            return NutzungFehler("Ohne steuerbare private Wertabgabe darf keine Umsatzsteuer auf Privatnutzung entstehen.");
        // VAT is the sum of the rounded monthly amounts, for example a base of 500 at 19 percent
        // gives 95.00. The months are copied in ascending order.
        return new AnlageNutzungErgebnis
        {
            Nutzungsentnahme = wert,
            BetrieblicheAfa = afa,
            BetrieblicheLaufendeKosten = laufendeKosten,
            Umsatzsteuer = eintrag.UstMonate.Sum(m => Rund(m.Bemessungsgrundlage!.Value * m.Steuersatz / 100m)),
            UstMonate = eintrag.UstMonate.OrderBy(m => m.Monat)
                .Select(m => new AnlageUstNutzungsmonat
                { Monat = m.Monat, Bemessungsgrundlage = m.Bemessungsgrundlage, Steuersatz = m.Steuersatz })
                .ToList(),
        };
    }

    /// <summary>
    /// Prüft rekursiv, dass kein Objekt einen Feldnamen ohne Rücksicht auf
    /// Groß-/Kleinschreibung mehrfach enthält.
    /// </summary>
    private static bool EindeutigeFelder(JsonElement element)
    {
        // Scalars and nested values are reached through recursion, so the check covers the whole
        // tree.
        if (element.ValueKind == JsonValueKind.Object)
        {
            var namen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var eigenschaft in element.EnumerateObject())
                if (!namen.Add(eigenschaft.Name) || !EindeutigeFelder(eigenschaft.Value))
                    return false;
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var eintrag in element.EnumerateArray())
                if (!EindeutigeFelder(eintrag))
                    return false;
        }
        return true;
    }

    /// <summary>
    /// Four decimals allow quotas such as 33.3333.
    /// </summary>
    private static bool Quote(decimal d) => d is >= 0m and <= 100m && decimal.Round(d, 4) == d;

    /// <summary>
    /// A null value fails the pattern, and so do negative amounts.
    /// </summary>
    private static bool Geld(decimal? d) => d is >= 0m && Betrag(d.Value);

    /// <summary>
    /// Allows both signs within ±MaxBetrag and only whole cents.
    /// </summary>
    private static bool Betrag(decimal d) => d >= -MaxBetrag && d <= MaxBetrag && decimal.Round(d, 2) == d;

    /// <summary>
    /// For example, 2.345 becomes 2.35 and −2.345 becomes −2.35.
    /// </summary>
    private static decimal Rund(decimal d) => Math.Round(d, 2, MidpointRounding.AwayFromZero);

    private static AnlageSteuerdatenPruefung Fehler(string s) => new() { Fehler = s };

    private static AnlageNutzungErgebnis NutzungFehler(string s) => new() { Fehler = s };
}
