/*
 * Maps local currency and unit keys onto a fixed WLW vocabulary. A currency is kept only if,
 * trimmed and uppercased, it is in the 13-code list; otherwise the caller's default is tried, then
 * EUR. A unit is trimmed, lowercased and stripped of trailing dots before a fixed table lookup,
 * and anything unmatched becomes "Stück". Both methods accept null and keep no state.
 */
using System;
using System.Linq;

namespace BribeRio.SharedModels.Export
{
    /// <summary>
    /// Abbildung der lokalen Waehrungs- und Einheitsschluessel auf das WLW-Vokabular.
    /// </summary>
    public static class WlwVokabular
    {
        /// <summary>die 13 von WLW freigegebenen Waehrungen.</summary>
        public static readonly string[] GueltigeWaehrungen =
            { "EUR", "CHF", "USD", "BGN", "GBP", "DKK", "HUF", "NOK", "PLN", "RON", "SEK", "TRY", "CNY" };

        /// <summary>Waehrung auf einen WLW-Schluessel bringen; bei einer nicht freigegebenen landet der Art-Standard.</summary>
        public static string NormalisiereWaehrung(string? currency, string defaultCode = "EUR")
        {
            // Null becomes an empty string, which is not in the list, so null or blank input falls
            // through to the default; " chf " becomes "CHF" and is returned at once.
            var code = (currency ?? "").Trim().ToUpperInvariant();
            if (GueltigeWaehrungen.Contains(code, StringComparer.Ordinal)) return code;
            // The default is normalised and checked the same way, so a default such as "XYZ" or
            // null still yields "EUR"; NormalisiereWaehrung("JPY", "usd") returns "USD".
            var standard = (defaultCode ?? "EUR").Trim().ToUpperInvariant();
            return GueltigeWaehrungen.Contains(standard, StringComparer.Ordinal) ? standard : "EUR";
        }

        /// <summary>
        /// Lokaler Einheitsschluessel auf den WLW-Bezeichner: Kleinschreibung, Abkuerzungspunkt
        /// entfernt; unbekannte fallen auf „Stück“.
        /// </summary>
        public static string MapEinheit(string? einheit)
        {
            // TrimEnd removes every trailing dot, so "Stk." and "stk.." both become "stk", while
            // inner dots stay.
            var raw = (einheit ?? "").Trim().ToLowerInvariant().TrimEnd('.');
            // Null, blank and unknown keys land in the discard arm, so the result is never empty.
            return raw switch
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
                _ => "Stück",
            };
        }
    }
}
