using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels;

/// <summary>
/// Regeln und Sortierung der Kind-Auswahl (Vater mit mehreren aktiven Kindern).
/// </summary>
public static class ProduktKindAuswahlHelper
{
    /// <summary>Kind-Auswahl nur bei einem Vater, der tatsächlich Kinder hat.</summary>
    public static bool BrauchtKindAuswahl(Produkt? produkt)
        => produkt is { IstVaterArtikel: true };

    /// <summary>Kinder des gewählten Vaters, nach Artikel-Nr und Bezeichnung sortiert.</summary>
    public static List<Produkt> KinderFuerAuswahl(Produkt? vater, IEnumerable<Produkt>? alleProdukte)
    {
        // A null ArtikelNr or Bezeichnung sorts as an empty string, so it comes first.
        return [.. ProduktVaterArtikelValidator.KindArtikelVon(vater, alleProdukte)
            .OrderBy(k => k.ArtikelNr ?? "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(k => k.Bezeichnung ?? "", StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Gemeinsame Eintragsliste der Option (Vater/Kinder, je mit Positions-Text) und der
    /// Auswahl-Seite — eine Quelle statt zwei parallel gepflegter Bautexte.
    /// </summary>
    public static List<(Produkt Produkt, bool IstVater, string Bezeichnung)> BautAuswahlEintraege(
        Produkt? vater,
        IReadOnlyList<Produkt>? kinder)
    {
        var eintraege = new List<(Produkt Produkt, bool IstVater, string Bezeichnung)>();
        if (vater == null)
            return eintraege;

        // The father always comes first. If kinder is null, the list holds only the father.
        eintraege.Add((vater, true, (vater.Bezeichnung ?? "").Trim()));
        if (kinder != null)
        {
            foreach (var kind in kinder)
            {
                if (kind == null)
                    continue;
                eintraege.Add((kind, false, PositionsBezeichnung(vater, kind)));
            }
        }

        return eintraege;
    }

    /// <summary>Position auf dem Lieferschein: Kind-Bezeichnung, sonst „Vater – Kind“.</summary>
    public static string PositionsBezeichnung(Produkt? vater, Produkt? kind)
    {
        var kindName = (kind?.Bezeichnung ?? "").Trim();
        var vaterName = (vater?.Bezeichnung ?? "").Trim();
        if (kindName.Length == 0)
            return vaterName;
        if (vaterName.Length == 0)
            return kindName;

        // This avoids repeating the father's name. With father "Stift", child "Stift blau" stays
        // as it is, and child "Rot" becomes "Stift – Rot".
        if (kindName.Contains(vaterName, StringComparison.OrdinalIgnoreCase))
            return kindName;

        return $"{vaterName} – {kindName}";
    }

    /// <summary>Suchtext „Name + Artikelnr“ (Kombi-Suche) des Vaters eines Kindartikels.</summary>
    public static string VaterSuchText(Produkt? produkt, IReadOnlyDictionary<int, Produkt>? produkteById)
    {
        if (produkt == null || produkteById == null)
            return "";
        // Covers both a missing father and an ID of 0 or below.
        if (produkt.VaterProduktId is not > 0)
            return "";
        if (!produkteById.TryGetValue(produkt.VaterProduktId.Value, out var vater) || vater == null)
            return "";

        var bez = (vater.Bezeichnung ?? "").Trim();
        var nr = (vater.ArtikelNr ?? "").Trim();
        // The outer Trim removes the space left over when the name or the number is empty.
        return $"{bez} {nr}".Trim();
    }

    /// <summary>Summe der Verfügbarkeit über die aktiven, nicht gelöschten Kinder.</summary>
    public static int SummierteKindVerfuegbarkeit(Produkt? vater, IEnumerable<Produkt>? alleProdukte)
    {
        // Negative availability counts as 0. Children at 5 and −3 sum to 5.
        return ProduktVaterArtikelValidator.KindArtikelVon(vater, alleProdukte)
            .Sum(k => Math.Max(0, k.Lagerbestand?.Verfuegbar ?? 0));
    }

    /// <summary>
    /// A comma is read as a decimal point, so "1,5" gives 1.5. "1.234,5" fails to parse and returns
    /// the fallback.
    /// </summary>
    public static decimal ParseMenge(string? text, decimal fallback = 1m)
    {
        if (!decimal.TryParse(
            (text ?? "").Trim().Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var wert))
            return fallback;

        // decimal.Round rounds half to even, so 0.125 becomes 0.12. Values below 0.01 after
        // rounding, including negative ones, return the fallback.
        wert = decimal.Round(wert, 2);
        return wert < 0.01m ? fallback : wert;
    }

    /// <summary>Gültige Zahl, die auf zwei Stellen gerundet unter <c>0,01</c> liegt.</summary>
    public static bool IstNullMenge(string? text)
    {
        if (!decimal.TryParse(
            (text ?? "").Trim().Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var wert))
            return false;

        // Unparseable text gives false, so the caller can tell an entered zero from invalid input.
        // Negative values give true.
        return decimal.Round(wert, 2) < 0.01m;
    }
}
