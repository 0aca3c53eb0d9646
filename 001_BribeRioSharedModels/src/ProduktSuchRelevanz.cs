/*
 * Reorders products for a search term made only of ASCII digits: an exact article-number match
 * first, then all-digit article numbers containing the term, then the rest. Within the middle
 * group, shorter numbers (leading zeros stripped) come first, then ordinal order. Ties keep input
 * order. Other search terms return the list unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace BribeRio.SharedModels
{
    public static class ProduktSuchRelevanz
    {
        public static List<Produkt> PriorisiereNumerischeArtikelnummern(
            IEnumerable<Produkt> produkte,
            string suchbegriff)
        {
            // Null entries are dropped and a null sequence gives an empty list.
            var anzeigeListe = produkte?.Where(p => p != null).ToList() ?? new List<Produkt>();
            var suche = (suchbegriff ?? string.Empty).Trim();
            if (!IstAsciiZiffern(suche))
                return anzeigeListe;

            return anzeigeListe
                .Select((produkt, index) =>
                {
                    var artikelNr = (produkt.ArtikelNr ?? string.Empty).Trim();
                    var istNumerischeNr = IstAsciiZiffern(artikelNr);
                    // Example with search "12": "12" gets rank 0, "0120" rank 1, and "A12" rank 2
                    // because it is not all digits.
                    int rang = string.Equals(artikelNr, suche, StringComparison.Ordinal)
                        ? 0
                        : istNumerischeNr && artikelNr.Contains(suche, StringComparison.Ordinal)
                            ? 1
                            : 2;
                    return (
                        Produkt: produkt,
                        Index: index,
                        Rang: rang,
                        NormalisierteNr: istNumerischeNr
                            ? NormalisiereZiffern(artikelNr)
                            : string.Empty);
                })
                .OrderBy(x => x.Rang)
                .ThenBy(x => x.Rang == 1 ? x.NormalisierteNr.Length : 0)
                .ThenBy(x => x.Rang == 1 ? x.NormalisierteNr : string.Empty, StringComparer.Ordinal)
                .ThenBy(x => x.Index)
                .Select(x => x.Produkt)
                .ToList();
        }

        private static bool IstAsciiZiffern(string wert)
        {
            return wert.Length > 0 && wert.All(ch => ch is >= '0' and <= '9');
        }

        private static string NormalisiereZiffern(string wert)
        {
            // "0120" becomes "120", and "000" becomes "0" rather than empty.
            var normalisiert = wert.TrimStart('0');
            return normalisiert.Length == 0 ? "0" : normalisiert;
        }
    }
}
