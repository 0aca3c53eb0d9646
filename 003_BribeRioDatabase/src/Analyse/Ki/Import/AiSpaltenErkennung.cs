/*
 * Maps each column header of an import table to an app field by normalizing it and comparing it
 * with the ordered name lists in Regeln. Erkenne goes left to right: blank headers and the short
 * forms in Mehrdeutig are ignored, then an exact name match is tried, then a substring match. A
 * field goes only to the first column that claims it. Ambiguous or unknown headers stay
 * Ignorieren, with alternatives where several fields fit. SiehtAusWieKopfzeile reuses the same
 * lists to judge whether a row is a header at all.
 */
namespace BribeRio.Database.Analyse.Ki.Import;

/// <summary>
/// schlägt Spaltenüberschriften den App-Feldern zu
/// Erkennung über Namenslisten, Normalisierung (Kleinschrift, keine Sonderzeichen), Synonyme.
/// Eindeutig ⇒ Hoch/Mittel; zweideutig ⇒ Niedrig, zweideutig/unbekannt als „nicht zuordnen" vorgeschlagen.
/// Nichts wird hier geraten.
/// </summary>
public static class AiSpaltenErkennung
{
    /// <summary>
    /// Names are normalized on every comparison, so 'stück' and 'stueck', or 'Art.-Nr.' and
    /// 'artnr', match alike.
    /// </summary>
    private sealed record Regel(AiImportFeld Feld, AiVertrauen Vertrauen, params string[] Namen);

    // Reihenfolge = Priorität. Exakte Namen schlagen Teiltreffer.
    private static readonly Regel[] Regeln =
    {
        new(AiImportFeld.PositionsNr, AiVertrauen.Hoch,
            "pos", "pos.", "posnr", "pos-nr", "position", "positionsnr", "lfdnr", "lfd.nr", "nr."),
        new(AiImportFeld.ArtikelNr, AiVertrauen.Hoch,
            "artikelnummer", "artikelnr", "art.-nr.", "art.nr.", "artnr", "artikel nr.", "artikel-nr", "artikel-nr.", "sku",
            "artikelnummer (sku)"),
        new(AiImportFeld.Ean, AiVertrauen.Hoch,
            "ean", "gtin", "ean/gtin", "barcode", "ean13", "ean-13"),
        new(AiImportFeld.LieferantenArtikelNr, AiVertrauen.Hoch,
            "lieferantenartikelnummer", "lief.-art.-nr.", "lieferanten-artnr", "herstellernummer", "hersteller-nr", "hersteller-nr.",
            "herstellernr", "mpn"),
        new(AiImportFeld.Bezeichnung, AiVertrauen.Hoch,
            "bezeichnung", "beschreibung", "artikelbezeichnung", "produkt", "artikel", "artikelname", "produktname", "name", "text",
            "position/bezeichnung"),
        new(AiImportFeld.Menge, AiVertrauen.Hoch,
            "menge", "anzahl", "anz", "anz.", "stück", "stueck", "stk", "stk.", "qty", "quantity"),
        new(AiImportFeld.Einheit, AiVertrauen.Hoch,
            "einheit", "me", "mengeneinheit", "unit", "einh.", "einh"),
        new(AiImportFeld.EinzelpreisNetto, AiVertrauen.Hoch,
            "einzelpreis netto", "preis netto", "netto-einzelpreis", "einzelpreis (netto)", "nettopreis",
            "vk netto", "stückpreis netto", "stueckpreis netto"),
        new(AiImportFeld.EinzelpreisBrutto, AiVertrauen.Hoch,
            "einzelpreis brutto", "preis brutto", "brutto-einzelpreis", "einzelpreis (brutto)", "bruttopreis", "vk brutto"),
        new(AiImportFeld.EinzelpreisNetto, AiVertrauen.Mittel,
            "einzelpreis", "preis", "stückpreis", "stueckpreis", "vk", "vk-preis", "verkaufspreis", "netto", "unit price", "price"),
        new(AiImportFeld.EinzelpreisBrutto, AiVertrauen.Mittel, "brutto"),
        new(AiImportFeld.Einkaufspreis, AiVertrauen.Hoch,
            "einkaufspreis", "ek-preis", "ek netto", "einkaufspreis netto"),
        new(AiImportFeld.RabattProzent, AiVertrauen.Hoch,
            "rabatt", "rabatt %", "rabatt%", "rabatt (%)", "nachlass", "discount"),
        new(AiImportFeld.UstProzent, AiVertrauen.Hoch,
            "mwst", "mwst.", "mwst %", "mwst-satz", "ust", "ust.", "ust %", "ust-satz", "steuersatz", "steuer", "umsatzsteuer", "vat", "tax"),
        new(AiImportFeld.Gesamtpreis, AiVertrauen.Hoch,
            "gesamt", "gesamtpreis", "summe", "gesamt netto", "gesamt brutto", "gesamtbetrag", "betrag", "total",
            "zeilensumme", "positionssumme"),
        new(AiImportFeld.Waehrung, AiVertrauen.Hoch, "währung", "waehrung", "currency", "cur"),
    };

    // Mehrdeutig ⇒ bewusst kein Eintrag als Regel mit Feld; die interne Zuordnung wäre hier eine Scheingenauigkeit.
    // „EK“ kann Einkaufspreis oder Einzelpreis sein – also Benutzer fragen.
    private static readonly Dictionary<string, AiImportFeld[]> Mehrdeutig = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ek"] = new[] { AiImportFeld.Einkaufspreis, AiImportFeld.EinzelpreisNetto },
        ["ep"] = new[] { AiImportFeld.EinzelpreisNetto, AiImportFeld.EinzelpreisBrutto },
    };

    /// <summary>
    /// Jede Spalte einzeln zuordnen. Übervorsicht ist hier gewollt – falsche Zuordnung ist schlimmer als gar keine.
    /// </summary>
    public static List<AiSpaltenZuordnung> Erkenne(IReadOnlyList<string> kopfzeile)
    {
        var zuordnungen = new List<AiSpaltenZuordnung>();
        var vergeben = new HashSet<AiImportFeld>(); // ein Feld nur einer Spalte zuordnen

        for (int i = 0; i < kopfzeile.Count; i++)
        {
            var name = (kopfzeile[i] ?? "").Trim();
            var norm = Normalisiere(name);
            var z = new AiSpaltenZuordnung { SpaltenIndex = i, SpaltenName = name };

            // A header that is blank or consists only of dots, dashes or underscores normalizes to
            // empty and is ignored with high confidence.
            if (norm.Length == 0)
            {
                z.Feld = AiImportFeld.Ignorieren;
                z.Vertrauen = AiVertrauen.Hoch;     // sicher: keine Überschrift ⇒ ignorieren
                zuordnungen.Add(z);
                continue;
            }

            // This is checked before the rules, so 'EK' or 'E.K.' is never assigned, and the user
            // picks from the listed fields.
            if (Mehrdeutig.TryGetValue(norm, out var alt))
            {
                z.Feld = AiImportFeld.Ignorieren;
                z.Vertrauen = AiVertrauen.Niedrig;
                z.Alternativen = alt;
                zuordnungen.Add(z);
                continue;
            }

            // 1. exakter Namenstreffer
            var exakt = Regeln.FirstOrDefault(r => r.Namen.Any(n => Normalisiere(n) == norm) && !vergeben.Contains(r.Feld));
            if (exakt is not null)
            {
                z.Feld = exakt.Feld;
                z.Vertrauen = exakt.Vertrauen;
                vergeben.Add(exakt.Feld);
                zuordnungen.Add(z);
                continue;
            }

            // 2. Teiltreffer – nur wenn der Name nicht zu kurz ist (sonst falsche Zuordnung)
            var teilFelder = Regeln.Where(r => r.Namen.Any(n => norm.Contains(Normalisiere(n)) && Normalisiere(n).Length >= 4))
                .Select(r => r.Feld).Distinct().ToArray();
            // Substring matches use only rule names of 4 or more normalized characters, and this
            // ambiguity test ignores fields already assigned. 'Gesamtpreis Netto' contains both
            // 'gesamtpreis' and 'preis netto', so it is ignored with EinzelpreisNetto and
            // Gesamtpreis as alternatives.
            if (teilFelder.Length > 1)
            {
                z.Feld = AiImportFeld.Ignorieren;
                z.Vertrauen = AiVertrauen.Niedrig;
                z.Alternativen = teilFelder;
                zuordnungen.Add(z);
                continue;
            }
            // A single substring field is assigned with medium confidence whatever the rule says,
            // and only if still free. If an earlier column took it, as with a second 'preis'
            // column after 'preis netto', this column falls through to unknown.
            var teil = Regeln.FirstOrDefault(r =>
                r.Namen.Any(n => norm.Contains(Normalisiere(n)) && Normalisiere(n).Length >= 4)
                && !vergeben.Contains(r.Feld));
            if (teil is not null)
            {
                z.Feld = teil.Feld;
                z.Vertrauen = AiVertrauen.Mittel;
                vergeben.Add(teil.Feld);
                zuordnungen.Add(z);
                continue;
            }

            // 3. unbekannt ⇒ nicht zuordnen, niemals raten
            z.Feld = AiImportFeld.Ignorieren;
            // Unknown headers are ignored with medium confidence and no alternatives.
            z.Vertrauen = AiVertrauen.Mittel;
            zuordnungen.Add(z);
        }

        return zuordnungen;
    }

    /// <summary>Sieht die erste Zeile wie eine Kopfzeile aus? Mindestens 2 erkennbare Spaltennamen.</summary>
    public static bool SiehtAusWieKopfzeile(IReadOnlyList<string> zeile)
    {
        int treffer = 0;
        foreach (var c in zeile)
        {
            var norm = Normalisiere(c);
            if (norm.Length == 0) continue;
            // Only exact name or ambiguous-key matches count here. Free fields are not checked,
            // and repeated names count each time, so two recognized cells suffice.
            if (Mehrdeutig.ContainsKey(norm)) { treffer++; continue; }
            if (Regeln.Any(r => r.Namen.Any(n => Normalisiere(n) == norm))) treffer++;
        }
        return treffer >= 2;
    }

    internal static string Normalisiere(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var t = s.Trim().ToLowerInvariant();
        t = t.Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");
        // Dots, dashes and underscores vanish without a space, but slashes, brackets and percent
        // signs stay, so 'Rabatt (%)' normalizes to 'rabatt (%)', not 'rabatt'.
        t = t.Replace(".", "").Replace("-", "").Replace("_", "");
        t = string.Join(" ", t.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return t;
    }
}
