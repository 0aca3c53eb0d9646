using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Baut aus einer Bau-Stammdaten-Adresse einen klickbaren Google-Maps-Link
    /// (Suche nach der Adresse). Reine String-Logik ohne Toolkit-Abhängigkeit.
    /// </summary>
    public static class GoogleMapsAdressLink
    {
        private const string BasisUrl = "https://www.google.com/maps/search/?api=1&query=";

        /// <summary>
        /// Google-Maps-Such-URL für die Bau-Baustellenadresse, oder null, wenn weder
        /// Straße noch PLZ/Ort gepflegt sind (dann kein Link).
        /// </summary>
        public static string? BauUrl(string strasse, string plz, string ort, string land)
        {
            var street = (strasse ?? string.Empty).Trim();
            var cityLine = string.Join(" ", NichtLeere(plz?.Trim(), ort?.Trim()));

            // Land alone gives no link. Without street and without PLZ/Ort the result is null.
            if (street.Length == 0 && cityLine.Length == 0)
                return null;

            // Example: "Hauptstr. 1", "12345", "Musterstadt", "DE" gives "Hauptstr. 1, 12345
            // Musterstadt, DE". It is then escaped, so spaces become %20 and commas %2C.
            var adresse = string.Join(", ", NichtLeere(street, cityLine, land?.Trim()));
            return BasisUrl + Uri.EscapeDataString(adresse);
        }

        /// <summary>
        /// Drops only null and empty parts. The callers trim first, so whitespace-only input is
        /// dropped as well.
        /// </summary>
        private static IEnumerable<string> NichtLeere(params string?[] teile) =>
            teile?.Where(t => !string.IsNullOrEmpty(t)).Cast<string>() ?? System.Linq.Enumerable.Empty<string>();
    }
}
