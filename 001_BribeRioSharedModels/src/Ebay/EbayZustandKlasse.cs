#nullable enable

using System;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Ebay;

/// <summary>
/// Gemeinsame Zustandsklasse des Ebay-Angebots als Projekt-Konstante.
/// Die Kennung ist maßgeblich, der Freitext nur der Rückfall.
/// </summary>
public static class EbayZustandKlasse
{
    /// <summary>
    /// Neu.
    /// </summary>
    public const string Neu = "1000";

    /// <summary>
    /// Aufgearbeitet.
    /// </summary>
    public const string Aufgearbeitet = "2000";

    /// <summary>
    /// Gebraucht.
    /// </summary>
    public const string Gebraucht = "3000";

    /// <summary>
    /// Defekt / Ersatzteil.
    /// </summary>
    public const string Defekt = "7000";

    /// <summary>
    /// Nicht gedeutet.
    /// </summary>
    public const string Unbekannt = "";

    /// <summary>
    /// Any value not listed, including the empty Unbekannt, maps to "Zustand unbekannt".
    /// </summary>
    public static string Anzeigename(string klasse) => klasse switch
    {
        Neu => "Neu",
        Aufgearbeitet => "Aufgearbeitet",
        Gebraucht => "Gebraucht",
        Defekt => "Defekt / Ersatzteil",
        _ => "Zustand unbekannt",
    };

    public static string Bestimme(string? conditionId, string? zustandText)
    {
        var vonKennung = AusKennung(conditionId);
        // The id always wins. The text decides only when the id is blank, non-numeric or outside
        // the mapped values.
        return vonKennung != "" ? vonKennung : AusText(zustandText);
    }

    private static string AusKennung(string? conditionId)
    {
        if (string.IsNullOrWhiteSpace(conditionId)) return "";
        // A non-numeric id gives "", so the text is used instead.
        if (!int.TryParse(conditionId.Trim(), out var k)) return "";

        // 1000 and 1500 are new, and 7000 is tested before the ranges. 2000–2750 must be tested
        // before 1750–6000 because the ranges overlap: 2500 is Aufgearbeitet, 3000 is Gebraucht.
        // 8000 gives "".
        if (k == 1000 || k == 1500) return Neu;
        if (k == 7000) return Defekt;
        if (k >= 2000 && k <= 2750) return Aufgearbeitet;
        if (k >= 1750 && k <= 6000) return Gebraucht;

        return "";
    }

    // Ganzes Wort: Sonst fände Neustart, Neuling oder Neupreis einen neu.
    private static readonly Regex NeuAlsWort = new(
        @"\bneu\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Mehrere Sprachen und Schreibweisen, jeweils mit und ohne Umlaut bzw. Akzent.
    private static readonly Regex AufgearbeitetAlsWort = new(
        @"\b(refurbished|generalüberholt|generaluberholt|generalueberholt|aufgearbeitet|aufbereitet|überholt|ueberholt|instandgesetzt|ricondizionato|reacondicionado|reconditionné|reconditionne)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static string AusText(string? zustandText)
    {
        // Empty text stays Unbekannt. Any other unmatched text becomes Gebraucht.
        if (string.IsNullOrWhiteSpace(zustandText)) return "";
        // These are substring tests, so any word containing "teile" or "parts" also counts as
        // Defekt.
        var t = zustandText.ToLowerInvariant();

        // Defekt zuerst, sonst würde „nicht funktionsfähig, wie neu" zum Neu.
        if (t.Contains("defekt") || t.Contains("bastler") || t.Contains("teile")
            || t.Contains("parts") || t.Contains("nicht funktionsfähig")
            || t.Contains("nicht funktionsfaehig") || t.Contains("not working"))
        {
            return Defekt;
        }

        // Vor „neu": „generalüberholt, wie neu" ist Aufgearbeitet. „Neuwertig" ist Gebraucht.
        if (AufgearbeitetAlsWort.IsMatch(t)) return Aufgearbeitet;

        // For example, "neuwertig, fast neu" contains the whole word neu but still ends as
        // Gebraucht.
        if (NeuAlsWort.IsMatch(t) && !t.Contains("neuwertig")) return Neu;

        // Kein Neu-Signal, kein Defekt-Signal, kein Aufgearbeitet-Signal:
        return Gebraucht;
    }
}
