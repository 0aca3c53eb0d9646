using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Ländercode-Mapping zwischen ISO 3166-1 alpha-2 (Belegfelder ⇔ MOSS/VIES/Steuersätze)
    /// und dem BOP-Ländercode (Format/Struktur_OSS_Euro.pdf, Kennziffer 68).
    /// Einziger bekannter Unterschied: Griechenland ISO 'GR' ⇔ BOP 'EL'.
    /// Frankreich, Spanien, Polen etc. sind in beiden Schemata identisch.
    /// </summary>
    public static class BopCountryCode
    {
        /// <summary>
        /// Zulässige Verbrauchsländer für Kennziffer 68, gemäß
        /// Format/Struktur_OSS_Euro.pdf [S. 10].
        /// </summary>
        public static readonly IReadOnlyList<string> ZulaessigeVerbrauchslaender = new[]
        {
            "AT", "BE", "BG", "CY", "CZ", "DE", "DK", "EE", "EL", "ES",
            "FI", "FR", "HR", "HU", "IE", "IT", "LT", "LU", "LV", "MT",
            "NL", "PL", "PT", "RO", "SE", "SI", "SK", "XI"
        };

        /// <summary>
        /// Mappt einen ISO-3166-alpha-2-Code auf den BOP-Ländercode.
        /// </summary>
        public static string FromIso(string? iso2)
        {
            // Null or blank input becomes an empty string, which is returned as it is.
            var normalisiert = (iso2 ?? string.Empty).Trim().ToUpperInvariant();
            return normalisiert switch
            {
                "GR" => "EL",   // SONDERFALL: ISO-3166 ist 'GR', BOP ist 'EL'
                _ => normalisiert
            };
        }

        /// <summary>
        /// Mappt den BOP-Ländercode zurück auf ISO 3166-1 alpha-2
        /// (z. B. für Belegfelder oder VIES-Abfragen).
        /// </summary>
        public static string ToIso(string? bopCode)
        {
            // Any code other than EL is returned trimmed and uppercased without further checks.
            var normalisiert = (bopCode ?? string.Empty).Trim().ToUpperInvariant();
            return normalisiert switch
            {
                "EL" => "GR",
                _ => normalisiert
            };
        }

        /// <summary>
        /// True, wenn der Code ein zulässiges BOP-Verbrauchsland ist
        /// (der ISO-3166-Code 'GR' wird nicht akzeptiert).
        /// </summary>
        public static bool IstZulaessig(string? bopCode)
            => ZulaessigeVerbrauchslaender.Contains((bopCode ?? string.Empty).Trim().ToUpperInvariant());
    }
}
