/*
 * Builds case-insensitive string maps from product and category objects and substitutes them into
 * prompt templates that use {Key} or {Key:Fallback} markers. FromProdukt and FromKategorie produce
 * the value maps, and Merge layers caller-supplied values over them. ReplacePlaceholders and
 * ResolveTemplate then perform the substitution through one shared compiled regex.
 * ExtractPlaceholderNames and FindUnresolvedPlaceholders use the same regex to report which
 * markers a template contains and which would find no non-empty value. GetProduktPlatzhalter and
 * GetKategoriePlatzhalter return fixed descriptive lists for display, and no call keeps state
 * between invocations.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Helper;

/// <summary>
/// Helper-Klasse für KI-Prompt-Platzhalter.
/// Erlaubt das Einfügen von EntityData-Werten (Artikelnummer, Bezeichnung, etc.)
/// in Prompts und System-Prompts mittels {Platzhalter}-Syntax.
/// </summary>
public static class AiPlatzhalterHelper
{
    /// <summary>
    /// Regex-Muster für Platzhalter: {Key} oder {Key:Fallback}
    /// </summary>
    private static readonly Regex PlaceholderRegex = new Regex(
        @"\{(?<key>[A-Za-zÄÖÜäöüß0-9_]+)(?::(?<fallback>[^}]*))?\}",
        RegexOptions.Compiled);

    /// <summary>
    /// Erstellt ein Dictionary aus den Werten eines ProduktWebsite-Objekts.
    /// </summary>
    public static Dictionary<string, string> FromProdukt(ProduktWebsite produkt, string? kategorieName = null)
    {
        // A null product gives an empty map instead of an exception, so ReplacePlaceholders later
        // returns the template unchanged because the map's Count is 0.
        if (produkt is null)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        // Null strings become "" and other strings are trimmed, so every key is always present.
        // Replacement treats "" like a missing key, though. "Kategorie" prefers the passed name,
        // then the id as text. "Preis" and "PreisBrutto" both come from the gross price. "Bestand"
        // defaults to "0", which is non-empty and therefore replaces the marker. "MwSt" with
        // "0.##" turns 19.00 into "19" and 7.5 into "7.5". "WebId" and "IsActive" can never be
        // empty.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ArtikelNr"] = produkt.ArtikelNr?.Trim() ?? "",
            ["Bezeichnung"] = produkt.Bezeichnung?.Trim() ?? "",
            ["Kategorie"] = kategorieName?.Trim() ?? produkt.kategorieId?.ToString() ?? "",
            ["Hersteller"] = produkt.Hersteller?.Trim() ?? "",
            ["Preis"] = FormatPreis(produkt.VerkaufspreisBrutto),
            ["Beschreibung"] = produkt.Beschreibung?.Trim() ?? "",
            ["Bestand"] = produkt.Anzahl?.ToString() ?? "0",
            ["EAN"] = produkt.EAN?.Trim() ?? "",
            ["HerstellerNr"] = produkt.HerstellerNummer?.Trim() ?? "",
            ["Barcode"] = produkt.Barcode?.Trim() ?? "",
            ["Einheit"] = produkt.Einheit?.Trim() ?? "",
            ["Zustand"] = produkt.Zustand?.Trim() ?? "",
            ["PreisNetto"] = FormatPreis(produkt.VerkaufspreisNetto),
            ["PreisBrutto"] = FormatPreis(produkt.VerkaufspreisBrutto),
            ["EinkaufspreisNetto"] = FormatPreis(produkt.EinkaufspreisNetto),
            ["MwSt"] = produkt.UmsatzsteuerProzent?.ToString("0.##") ?? "",
            ["BezeichnungDE"] = produkt.BezeichnungDE?.Trim() ?? "",
            ["BezeichnungEN"] = produkt.BezeichnungEN?.Trim() ?? "",
            ["BezeichnungPL"] = produkt.BezeichnungPL?.Trim() ?? "",
            ["BeschreibungDE"] = produkt.BeschreibungDE?.Trim() ?? "",
            ["BeschreibungEN"] = produkt.BeschreibungEN?.Trim() ?? "",
            ["BeschreibungPL"] = produkt.BeschreibungPL?.Trim() ?? "",
            ["SeoTitleDE"] = produkt.seotitleDE?.Trim() ?? "",
            ["SeoDescriptionDE"] = produkt.seodescriptionDE?.Trim() ?? "",
            ["SeoKeywordsDE"] = produkt.seokeywordsDE?.Trim() ?? "",
            ["SeoUrlDE"] = produkt.seourlDE?.Trim() ?? "",
            ["SeoFullBeschreibungDE"] = produkt.seoFullBeschreibungDE?.Trim() ?? "",
            ["SeoTitleEN"] = produkt.seotitleEN?.Trim() ?? "",
            ["SeoDescriptionEN"] = produkt.seodescriptionEN?.Trim() ?? "",
            ["SeoKeywordsEN"] = produkt.seokeywordsEN?.Trim() ?? "",
            ["SeoUrlEN"] = produkt.seourlEN?.Trim() ?? "",
            ["SeoFullBeschreibungEN"] = produkt.seoFullBeschreibungEN?.Trim() ?? "",
            ["SeoTitlePL"] = produkt.seotitlePL?.Trim() ?? "",
            ["SeoDescriptionPL"] = produkt.seodescriptionPL?.Trim() ?? "",
            ["SeoKeywordsPL"] = produkt.seokeywordsPL?.Trim() ?? "",
            ["SeoUrlPL"] = produkt.seourlPL?.Trim() ?? "",
            ["SeoFullBeschreibungPL"] = produkt.seoFullBeschreibungPL?.Trim() ?? "",
            ["KategorieId"] = produkt.kategorieId?.ToString() ?? "",
            ["WebId"] = produkt.id.ToString(),
            ["IsActive"] = produkt.IsActive ? "Ja" : "Nein",
            ["Erstelldatum"] = produkt.Erstelldatum?.ToString("dd.MM.yyyy") ?? "",
            ["Aenderungsdatum"] = produkt.Aenderungsdatum?.ToString("dd.MM.yyyy") ?? "",
            ["BildUrl"] = produkt.GetFirstImageUrl ?? ""
        };
    }

    /// <summary>
    /// Erstellt ein Dictionary aus einem KategorieWebsite-Objekt.
    /// </summary>
    public static Dictionary<string, string> FromKategorie(KategorieWebsite kategorie)
    {
        // A null category likewise yields an empty, case-insensitive map.
        if (kategorie is null)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        // "Kategorie" and "KategorieName" both carry the trimmed name, so product-oriented
        // templates using {Kategorie} also work with a category map. isActive is compared with
        // true, so a null flag becomes "Nein".
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["KategorieName"] = kategorie.name?.Trim() ?? "",
            ["KategorieId"] = kategorie.id.ToString(),
            ["Kategorie"] = kategorie.name?.Trim() ?? "",
            ["BezeichnungDE"] = kategorie.BezeichnungDE?.Trim() ?? "",
            ["BezeichnungEN"] = kategorie.BezeichnungEN?.Trim() ?? "",
            ["BezeichnungPL"] = kategorie.BezeichnungPL?.Trim() ?? "",
            ["BeschreibungDE"] = kategorie.BeschreibungDE?.Trim() ?? "",
            ["BeschreibungEN"] = kategorie.BeschreibungEN?.Trim() ?? "",
            ["BeschreibungPL"] = kategorie.BeschreibungPL?.Trim() ?? "",
            ["SeoTitleDE"] = kategorie.seotitleDE?.Trim() ?? "",
            ["SeoDescriptionDE"] = kategorie.seodescriptionDE?.Trim() ?? "",
            ["SeoKeywordsDE"] = kategorie.seokeywordsDE?.Trim() ?? "",
            ["SeoUrlDE"] = kategorie.seourlDE?.Trim() ?? "",
            ["SeoFullBeschreibungDE"] = kategorie.seoFullBeschreibungDE?.Trim() ?? "",
            ["SeoTitleEN"] = kategorie.seotitleEN?.Trim() ?? "",
            ["SeoDescriptionEN"] = kategorie.seodescriptionEN?.Trim() ?? "",
            ["SeoKeywordsEN"] = kategorie.seokeywordsEN?.Trim() ?? "",
            ["SeoUrlEN"] = kategorie.seourlEN?.Trim() ?? "",
            ["SeoFullBeschreibungEN"] = kategorie.seoFullBeschreibungEN?.Trim() ?? "",
            ["SeoTitlePL"] = kategorie.seotitlePL?.Trim() ?? "",
            ["SeoDescriptionPL"] = kategorie.seodescriptionPL?.Trim() ?? "",
            ["SeoKeywordsPL"] = kategorie.seokeywordsPL?.Trim() ?? "",
            ["SeoUrlPL"] = kategorie.seourlPL?.Trim() ?? "",
            ["SeoFullBeschreibungPL"] = kategorie.seoFullBeschreibungPL?.Trim() ?? "",
            ["BildUrl"] = kategorie.imageUrl?.Trim() ?? "",
            ["IsActive"] = kategorie.isActive == true ? "Ja" : "Nein",
            ["ParentId"] = kategorie.parentId?.ToString() ?? ""
        };
    }

    /// <summary>
    /// Ersetzt alle Platzhalter im gegebenen Template mit den Werten aus dem Dictionary.
    /// Unterstützt {Key} und {Key:Fallback} (Fallback wird verwendet wenn Key nicht im Dictionary).
    /// </summary>
    /// <param name="template">Der Template-Text mit Platzhaltern.</param>
    /// <param name="values">Dictionary mit Platzhalter-Namen und Werten.</param>
    /// <returns>Der Text mit ersetzten Platzhaltern.</returns>
    public static string ReplacePlaceholders(string template, Dictionary<string, string> values)
    {
        // A null template returns "", and an empty or null map returns the template untouched. In
        // that case even fallbacks are not applied: "{Preis:auf Anfrage}" stays literally in the
        // text.
        if (string.IsNullOrEmpty(template) || values is null || values.Count == 0)
        {
            return template ?? "";
        }

        // The evaluator runs once per marker. Keys may only contain ASCII letters, German umlauts,
        // ß, digits and underscore, so "{Artikel Nr}" or JSON such as {"a":1} are not treated as
        // markers. A fallback runs up to the first closing brace and cannot itself contain '}'.
        return PlaceholderRegex.Replace(template, match =>
        {
            // Lookup case sensitivity follows the comparer of the passed map. Maps built by this
            // class ignore case, so {artikelnr} finds "ArtikelNr".
            var key = match.Groups["key"].Value;
            // Success is false when the marker has no colon. "{Key:}" succeeds with an empty
            // value, so it deletes the marker when no value is found.
            var fallback = match.Groups["fallback"];

            // An empty value counts as absent, which is why a zero price (formatted as "") falls
            // through to the fallback.
            if (values.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value))
            {
                return value;
            }

            // An unknown key without a fallback leaves the marker verbatim, for example "{Farbe}"
            // stays "{Farbe}" while "{Farbe:rot}" becomes "rot". This keeps leftover markers
            // visible to FindUnresolvedPlaceholders.
            return fallback.Success ? fallback.Value : match.Value;
        });
    }

    /// <summary>
    /// Ersetzt Platzhalter in Prompt- und System-Prompt-Texten mit den Werten aus dem Dictionary.
    /// </summary>
    /// <param name="promptText">Der Prompt-Text mit Platzhaltern.</param>
    /// <param name="systemPrompt">Der System-Prompt-Text mit Platzhaltern (optional).</param>
    /// <param name="values">Dictionary mit Platzhalter-Namen und Werten.</param>
    /// <returns>Ein Tuple mit dem ersetzten Prompt- und System-Prompt-Text.</returns>
    public static (string Prompt, string? SystemPrompt) ResolveTemplate(
        string promptText, string? systemPrompt, Dictionary<string, string> values)
    {
        var resolvedPrompt = ReplacePlaceholders(promptText, values);
        // A null system prompt passes through the null-template branch and comes back as "", so
        // the returned SystemPrompt is never null.
        var resolvedSystemPrompt = ReplacePlaceholders(systemPrompt, values);

        return (resolvedPrompt, resolvedSystemPrompt);
    }

    /// <summary>
    /// Extrahiert alle Platzhalter-Namen (ohne Fallback-Anteil) aus einem Template-Text.
    /// </summary>
    public static List<string> ExtractPlaceholderNames(string template)
    {
        // Names come back without braces or fallback, in order of appearance and with duplicates
        // kept: "{A} {B:x} {A}" gives A, B, A.
        var names = new List<string>();
        if (string.IsNullOrEmpty(template))
        {
            return names;
        }

        foreach (Match match in PlaceholderRegex.Matches(template))
        {
            names.Add(match.Groups["key"].Value);
        }

        return names;
    }

    /// <summary>
    /// Gibt Platzhalter zurück, die im gegebenen Template vorkommen aber NICHT im Dictionary enthalten sind.
    /// </summary>
    public static List<string> FindUnresolvedPlaceholders(string template, Dictionary<string, string> values)
    {
        var unresolved = new List<string>();
        if (string.IsNullOrEmpty(template))
        {
            return unresolved;
        }

        // Each occurrence is checked on its own, so a key missing twice is reported twice.
        foreach (var name in ExtractPlaceholderNames(template))
        {
            // Same rule as replacement: absent or empty counts as unresolved. A marker with a
            // fallback is still listed, even though replacement would insert the fallback text.
            if (!values.TryGetValue(name, out var value) || string.IsNullOrEmpty(value))
            {
                unresolved.Add(name);
            }
        }

        return unresolved;
    }

    /// <summary>
    /// Kombiniert zwei Dictionary-Quellen. Werte aus userValues überschreiben die Basiswerte.
    /// </summary>
    public static Dictionary<string, string> Merge(
        Dictionary<string, string> baseValues, Dictionary<string, string>? userValues)
    {
        // The copy always ignores case, whatever comparer baseValues uses. If baseValues holds two
        // keys that differ only by case, the constructor throws because they collide.
        var merged = new Dictionary<string, string>(baseValues, StringComparer.OrdinalIgnoreCase);

        if (userValues is not null)
        {
            foreach (var kvp in userValues)
            {
                // User values win even when empty. Setting "preis" over an existing "Preis"
                // replaces the value but keeps the stored key spelling "Preis". An empty user
                // value then counts as missing during replacement, so the fallback applies.
                merged[kvp.Key] = kvp.Value;
            }
        }

        return merged;
    }

    /// <summary>
    /// Gibt die verfügbaren Platzhalter-Namen für ein ProduktWebsite-Objekt zurück.
    /// Nützlich für die UI (Autocomplete, Hilfe-Anzeige).
    /// </summary>
    public static IReadOnlyList<PlatzhalterInfo> GetProduktPlatzhalter()
    {
        // A new array is built on every call. Each entry's braced name matches a key produced by
        // FromProdukt, and the descriptions are the German texts meant for UI help and
        // autocomplete.
        return new PlatzhalterInfo[]
        {
            new("{ArtikelNr}", "Artikelnummer des Produkts"),
            new("{Bezeichnung}", "Produktbezeichnung"),
            new("{Kategorie}", "Kategorie-Name (wenn aufgelöst) oder Kategorie-ID"),
            new("{Hersteller}", "Hersteller"),
            new("{HerstellerNr}", "Herstellernummer"),
            new("{Preis}", "Verkaufspreis brutto (formatiert)"),
            new("{PreisNetto}", "Verkaufspreis netto"),
            new("{Beschreibung}", "Produktbeschreibung"),
            new("{Bestand}", "Lagerbestand (Anzahl)"),
            new("{EAN}", "EAN / GTIN"),
            new("{Barcode}", "Barcode"),
            new("{Einheit}", "Mengeneinheit"),
            new("{Zustand}", "Artikelzustand"),
            new("{BezeichnungDE}", "Bezeichnung (Deutsch)"),
            new("{BezeichnungEN}", "Bezeichnung (Englisch)"),
            new("{BezeichnungPL}", "Bezeichnung (Polnisch)"),
            new("{BeschreibungDE}", "Beschreibung (Deutsch)"),
            new("{BeschreibungEN}", "Beschreibung (Englisch)"),
            new("{BeschreibungPL}", "Beschreibung (Polnisch)"),
            new("{SeoTitleDE}", "SEO Title DE"),
            new("{SeoDescriptionDE}", "SEO Description DE"),
            new("{SeoKeywordsDE}", "SEO Keywords DE"),
            new("{SeoTitleEN}", "SEO Title EN"),
            new("{SeoDescriptionEN}", "SEO Description EN"),
            new("{SeoTitlePL}", "SEO Title PL"),
            new("{SeoDescriptionPL}", "SEO Description PL"),
            new("{BildUrl}", "URL des ersten Produktbilds"),
            new("{IsActive}", "Aktiv-Status (Ja/Nein)"),
            new("{WebId}", "Web-Datenbank-ID"),
        };
    }

    /// <summary>
    /// Gibt die verfügbaren Platzhalter-Namen für ein KategorieWebsite-Objekt zurück.
    /// </summary>
    public static IReadOnlyList<PlatzhalterInfo> GetKategoriePlatzhalter()
    {
        // Entries correspond to keys produced by FromKategorie and are rebuilt on each call.
        return new PlatzhalterInfo[]
        {
            new("{KategorieName}", "Name der Kategorie"),
            new("{KategorieId}", "Kategorie-ID"),
            new("{BezeichnungDE}", "Bezeichnung (Deutsch)"),
            new("{BezeichnungEN}", "Bezeichnung (Englisch)"),
            new("{BezeichnungPL}", "Bezeichnung (Polnisch)"),
            new("{BeschreibungDE}", "Beschreibung (Deutsch)"),
            new("{BeschreibungEN}", "Beschreibung (Englisch)"),
            new("{BeschreibungPL}", "Beschreibung (Polnisch)"),
            new("{SeoTitleDE}", "SEO Title DE"),
            new("{SeoDescriptionDE}", "SEO Description DE"),
            new("{SeoTitleEN}", "SEO Title EN"),
            new("{SeoDescriptionEN}", "SEO Description EN"),
            new("{SeoTitlePL}", "SEO Title PL"),
            new("{SeoDescriptionPL}", "SEO Description PL"),
            new("{BildUrl}", "Kategorie-Bild-URL"),
            new("{IsActive}", "Aktiv-Status (Ja/Nein)"),
            new("{ParentId}", "Übergeordnete Kategorie-ID"),
        };
    }

    /// <summary>
    /// Interne Hilfsmethode: Formatiert einen Preis.
    /// </summary>
    private static string FormatPreis(decimal? preis)
    {
        // Null and zero both give "", so templates can supply a fallback for unpriced items. N2
        // uses the current culture: 1234.5 becomes "1.234,50 €" under de-DE and "1,234.50 €" under
        // en-US.
        return preis.HasValue && preis != 0M ? $"{preis.Value:N2} €" : "";
    }
}

/// <summary>
/// Beschreibt einen verfügbaren Platzhalter mit seinem Namen und seiner Beschreibung.
/// </summary>
public class PlatzhalterInfo
{
    /// <summary>
    /// Der Platzhalter-Name inkl. geschweiften Klammern, z.B. "{ArtikelNr}".
    /// </summary>
    public string Platzhalter { get; }

    /// <summary>
    /// Beschreibung des Platzhalters.
    /// </summary>
    public string Beschreibung { get; }

    /// <summary>
    /// Erstellt eine neue PlatzhalterInfo.
    /// </summary>
    public PlatzhalterInfo(string platzhalter, string beschreibung)
    {
        // Both values are stored as given without checks. Platzhalter is expected to include the
        // braces, as in the lists above.
        Platzhalter = platzhalter;
        Beschreibung = beschreibung;
    }

    /// <summary>
    /// Produces a single display line, for example "{EAN} — EAN / GTIN".
    /// </summary>
    public override string ToString() => $"{Platzhalter} — {Beschreibung}";
}
