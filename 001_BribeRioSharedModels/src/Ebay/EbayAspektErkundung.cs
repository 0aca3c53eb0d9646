/*
 * Holds the aspects and categories of a search result with their hit counts, ranks aspects by how
 * useful they are for narrowing a search, and turns the chosen aspect values into the text of the
 * aspect_filter parameter. EbayAspektErkundung groups EbayAspekt entries, each made of
 * EbayAspektWert values, and NachNutzenSortiert orders them through NutzenRang. EbayAspektFilter
 * holds a category id plus EbayAspektWahl selections, and BaueAspektFilter writes them out only
 * when both a category and a valid selection exist.
 */
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Ebay;

#region Suchergebnis

public sealed class EbayAspektWert
{
    /// <summary>So viele Angebote tragen genau diesen Merkmalswert</summary>
    public int Treffer { get; set; }
    public string Wert { get; set; } = "";

    /// <summary>
    /// A value with no hit count prints bare, so "Rot" with 3 hits gives "Rot (3)" and with 0 hits
    /// gives "Rot".
    /// </summary>
    public override string ToString() => Treffer > 0 ? $"{Wert} ({Treffer})" : Wert;
}

/// <summary>
/// Ein Produktmerkmal aus einem Suchergebnis mit seinen Werten und deren Trefferzahlen.
/// </summary>
public sealed class EbayAspekt
{
    public string Name { get; set; } = "";
    public List<EbayAspektWert> Werte { get; set; } = new();

    public int Gesamttreffer => Werte.Sum(w => w.Treffer);
}

/// <summary>
/// Merkmale und Kategorien aus einem Suchergebnis, um eine Suche gezielt einzuschränken.
/// </summary>
public sealed class EbayAspektErkundung
{
    public bool IstLeer => Aspekte.Count == 0 && Kategorien.Count == 0;

    /// <summary>Marke und Herstellernummer zuerst, dann Modell, Kennungen und der Rest nach Treffern</summary>
    public IReadOnlyList<EbayAspekt> NachNutzenSortiert() => Aspekte
        .OrderBy(a => NutzenRang(a.Name))
        .ThenByDescending(a => a.Gesamttreffer)
        .ThenBy(a => a.Name)
        .ToList();

    /// <summary>
    /// The name is trimmed and lowercased, and the checks run in order. Brand and model names must
    /// match exactly, while part-number and code names match by substring, so "EAN-Nummer" ranks 3
    /// and "Modellreihe" ranks 4.
    /// </summary>
    internal static int NutzenRang(string name)
    {
        string n = (name ?? "").Trim().ToLowerInvariant();
        if (n == "marke" || n == "brand" || n == "hersteller" || n == "manufacturer") return 0;
        if (n.Contains("mpn") || n.Contains("herstellernummer") || n.Contains("teilenummer")) return 1;
        if (n == "modell" || n == "model" || n == "baureihe" || n == "typ" || n == "type") return 2;
        if (n.Contains("ean") || n.Contains("gtin") || n.Contains("upc")) return 3;
        return 4;
    }

    public string VorherrschendeKategorieId { get; set; } = "";
    public string VorherrschendeKategorieName { get; set; } = "";
    public List<EbayAspekt> Aspekte { get; set; } = new();
    public List<EbayAspektWert> Kategorien { get; set; } = new();
}
#endregion

#region Aspektfilter in der Suche

/// <summary>
/// Ein Merkmal mit den gewählten Werten für den Parameter <c>aspect_filter</c>.
/// </summary>
public sealed class EbayAspektWahl
{
    public string Name { get; set; } = "";
    public List<string> Werte { get; set; } = new();

    public bool IstGueltig =>
        !string.IsNullOrWhiteSpace(Name)
        && Werte.Any(w => !string.IsNullOrWhiteSpace(w));
}

public sealed class EbayAspektFilter
{
    public string KategorieId { get; set; } = "";
    public List<EbayAspektWahl> Aspekte { get; set; } = new();

    public bool HatKategorie => !string.IsNullOrWhiteSpace(KategorieId);
    /// <summary>
    /// Valid selections without a category do not count, so BaueAspektFilter returns "" in that
    /// case.
    /// </summary>
    public bool HatAspekte =>
        HatKategorie && Aspekte.Any(a => a.IstGueltig);
    /// <summary>
    /// This is not the opposite of HatAspekte: a category with no valid selection is neither empty
    /// nor has aspects.
    /// </summary>
    public bool IstLeer => !HatKategorie && !Aspekte.Any(a => a.IstGueltig);

    public string BaueAspektFilter()
    {
        if (!HatAspekte)
            return "";
        List<string> klauseln = new List<string> { "categoryId:" + KategorieId.Trim() };
        foreach (EbayAspektWahl wahl in Aspekte.Where(x => x.IstGueltig))
        {
            // Blank values are dropped and the rest trimmed, then repeats are removed ignoring
            // case, keeping the first spelling. KategorieId "123" with Marke ["Bosch", " bosch",
            // ""] gives "categoryId:123,Marke:{Bosch}".
            IEnumerable<string> eindeutig = wahl.Werte
                .Where(w => !string.IsNullOrWhiteSpace(w))
                .Select(w => w.Trim())
                .Distinct(System.StringComparer.OrdinalIgnoreCase);
            klauseln.Add($"{wahl.Name.Trim()}:{{{string.Join("|", eindeutig)}}}");
        }
        return string.Join(",", klauseln);
    }

    /// <summary>
    /// Each selection gets its own new value list, so editing the copy's lists leaves this filter
    /// unchanged.
    /// </summary>
    public EbayAspektFilter Kopie() => new()
    {
        KategorieId = KategorieId,
        Aspekte = Aspekte.Select(a => new EbayAspektWahl { Name = a.Name, Werte = new List<string>(a.Werte) }).ToList()
    };
}
#endregion
