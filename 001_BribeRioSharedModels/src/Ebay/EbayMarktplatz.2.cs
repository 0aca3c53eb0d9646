using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Ebay
{
    /// <summary>
    /// Aufloesung "Lageort -> eBay-Marktplatz". Erlaubt ist, was der Lageort bedient:
    /// ein in Deutschland gelagerter Artikel wird als EBAY_DE insertiert.
    /// EBAY_DE/EUR ist der Ausgangszustand fuer unbekannte Lageorte.
    /// </summary>
    public static class EbayMarktplatz
    {
        /// <summary>Der Marktplatz fuer einen unbekannten Lageort ist deutsch, EUR.</summary>
        public const string StandardMarktplatz = "EBAY_DE";

        /// <summary>Waehrung zum Standard-Marktplatz.</summary>
        public const string StandardWaehrung = "EUR";

        /// <summary>
        /// One row of the lookup table; several keys may share an equal entry, as "USA" and "US"
        /// do.
        /// </summary>
        private sealed record Eintrag(string MarktplatzId, string LandIso2, string Waehrung);

        // Schluessel sind Lager-Namen oder ISO-2-Codes, ohne Beachtung der Gross-/Kleinschreibung.
        private static readonly IReadOnlyDictionary<string, Eintrag> Bekannt =
            new Dictionary<string, Eintrag>(StringComparer.OrdinalIgnoreCase)
            {
                ["DE"] = new("EBAY_DE", "DE", "EUR"),
                ["AT"] = new("EBAY_AT", "AT", "EUR"),
                ["IT"] = new("EBAY_IT", "IT", "EUR"),
                ["FR"] = new("EBAY_FR", "FR", "EUR"),
                ["ES"] = new("EBAY_ES", "ES", "EUR"),
                ["BE"] = new("EBAY_BE", "BE", "EUR"),
                ["NL"] = new("EBAY_NL", "NL", "EUR"),
                ["IE"] = new("EBAY_IE", "IE", "EUR"),
                ["PL"] = new("EBAY_PL", "PL", "PLN"),
                ["CH"] = new("EBAY_CH", "CH", "CHF"),
                ["CA"] = new("EBAY_CA", "CA", "CAD"),
                // Das US-Lager heisst teils "USA", teils "US" -- beide Schreibungen kennt
                // die Tabelle, sonst faellt ein US-Kauf still auf EBAY_DE zurueck.
                ["USA"] = new("EBAY_US", "US", "USD"),
                ["US"] = new("EBAY_US", "US", "USD"),
            };

        /// <summary>eBay-Marktplatz zum Lageort (Lager-Name oder ISO-2-Code).</summary>
        public static string MarktplatzId(string land) => Finde(land)?.MarktplatzId ?? StandardMarktplatz;

        /// <summary>
        /// ISO-3166-1-alpha-2-Code zum Lageort. Leer bei fehlender Eingabe; unbekannt
        /// bleibt der getrimmte Eingabewert in Grossbuchstaben.
        /// </summary>
        public static string LandIso2(string land)
        {
            // Blank input yields an empty string rather than the fallback country, so callers can
            // tell "no location" from "DE".
            if (string.IsNullOrWhiteSpace(land))
            {
                return "";
            }
            // Known keys map to their table code, so "usa" becomes "US"; an unknown " gb " comes
            // back as "GB" unchanged in meaning.
            return Finde(land)?.LandIso2 ?? land.Trim().ToUpperInvariant();
        }

        /// <summary>Waehrung zum Marktplatz.</summary>
        public static string Waehrung(string land) => Finde(land)?.Waehrung ?? StandardWaehrung;

        /// <summary>
        /// Shared lookup for all three accessors; null means unknown, and each caller picks its own
        /// fallback.
        /// </summary>
        private static Eintrag Finde(string land)
        {
            if (string.IsNullOrWhiteSpace(land))
            {
                return null;
            }
            // Only outer whitespace is trimmed; case is handled by the dictionary comparer, so "
            // de " finds the DE entry.
            return Bekannt.TryGetValue(land.Trim(), out var e) ? e : null;
        }
    }
}
