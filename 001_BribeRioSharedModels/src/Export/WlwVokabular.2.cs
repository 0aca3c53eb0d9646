/*
 * Normalizes currency codes and unit names to fixed accepted values. Both functions trim and fold
 * case first, and unknown input falls back to a default instead of failing.
 */
namespace BribeRio.SharedModels.Export;

/// <summary>
/// Gültige WLW-Artikelwerte für Währung und Einheit (ProductUnit).
/// Abweichende Werte werden auf das Vokabular abgebildet.
/// </summary>
public static class WlwVokabular
{
    /// <summary>
    /// Looked up with case-sensitive Contains, so the codes must be upper-case;
    /// NormalisiereWaehrung upper-cases its input itself.
    /// </summary>
    public static readonly string[] GueltigeWaehrungen =
        ["EUR", "CHF", "USD", "BGN", "GBP", "DKK", "HUF", "NOK", "PLN", "RON", "SEK", "TRY", "CNY"];

    /// <summary>Gültiger Währungscode; sonst der Vorgabecode, sonst „EUR&quot;.</summary>
    public static string NormalisiereWaehrung(string? currency, string defaultCode = "EUR")
    {
        var c = (currency ?? "").Trim().ToUpperInvariant();
        if (GueltigeWaehrungen.Contains(c)) return c;

        // Example: "xyz" with the default "chf" gives "CHF". A null default, or one not in the
        // list, gives "EUR".
        var d = (defaultCode ?? "EUR").Trim().ToUpperInvariant();
        return GueltigeWaehrungen.Contains(d) ? d : "EUR";
    }

    /// <summary>
    /// Bildet eine Einheit auf das gültige Vokabular ab.
    /// Unbekannte Werte werden zu „Stück&quot;.
    /// </summary>
    public static string MapEinheit(string? einheit)
    {
        // Trailing dots are removed, so "Stk." becomes "stk" and maps to "Stück". Null, empty and
        // unknown units also end up as "Stück"; "M²" lowercases to "m²" and becomes
        // "Quadratmeter".
        var v = (einheit ?? "").Trim().ToLowerInvariant().TrimEnd('.');
        return v switch
        {
            "stck" or "stk" or "st" or "stück" or "stueck" => "Stück",
            "m" => "Meter",
            "cm" => "Zentimeter",
            "mm" => "Millimeter",
            "km" => "Kilometer",
            "qm" or "m²" or "m2" => "Quadratmeter",
            "kg" => "Kilogramm",
            "g" => "Gramm",
            "mg" => "Milligramm",
            "t" => "Tonne",
            "l" => "Liter",
            "ml" => "Milliliter",
            "pa" or "pausch" or "pauschal" => "Pauschal",
            "kt" or "karton" => "Karton",
            "kiste" => "Kiste",
            "pal" or "palette" => "Palette",
            "paket" => "Paket",
            "pack" => "Pack",
            "paar" => "Paar",
            "satz" or "set" => "Set",
            "rolle" => "Rolle",
            "std" or "stunde" or "h" => "Stunde",
            "tag" => "Tag",
            "monat" => "Monat",
            "jahr" => "Jahr",
            "dutzend" => "Dutzend",
            "bogen" => "Bogen",
            _ => "Stück"
        };
    }
}
