/*
 * Decides whether every whitespace-separated word of a search text occurs inside a field label,
 * and lists the positions of matching labels. Label and words are folded the same way before an
 * ordinal substring test, so case and German umlaut spellings do not matter.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Prueft, ob Suchtext (alle Woerter: UND) in einer Feldbeschriftung vorkommt.
    /// Woerter werden an Leerraum getrennt; Grossschreibung wird ignoriert.
    /// </summary>
    public static class KundeFeldSuche
    {
        public static bool Passt(string feldLabel, string suche)
        {
            // A blank label or blank search never matches, so a blank search gives TrefferIndizes
            // an empty result.
            if (string.IsNullOrWhiteSpace(feldLabel) || string.IsNullOrWhiteSpace(suche))
            {
                return false;
            }

            string labelNorm = Falte(feldLabel);
            // An empty separator array makes Split break on any whitespace, and RemoveEmptyEntries
            // drops the gaps left by repeated spaces.
            string[] teile = suche.Split(Array.Empty<char>(),
                StringSplitOptions.RemoveEmptyEntries);

            foreach (string teil in teile)
            {
                // Each word is folded on its own, and the first word that is missing ends the
                // check. Example: "str LIEFER" against "Lieferadresse Straße" folds the label to
                // "lieferadresse strasse", where both words are found.
                if (labelNorm.IndexOf(Falte(teil), StringComparison.Ordinal) < 0)
                {
                    return false;
                }
            }

            return true;
        }

        public static List<int> TrefferIndizes(IReadOnlyList<string> feldLabels, string suche)
        {
            var treffer = new List<int>();
            if (feldLabels == null)
            {
                return treffer;
            }

            for (int i = 0; i < feldLabels.Count; i++)
            {
                if (Passt(feldLabels[i], suche))
                {
                    treffer.Add(i);
                }
            }

            return treffer;
        }

        /// <summary>
        /// Lowercasing runs first, so "Ä" also becomes "ae", and "Straße" and "Strasse" both fold
        /// to "strasse".
        /// </summary>
        private static string Falte(string text)
        {
            return text
                .ToLowerInvariant()
                .Replace("ä", "ae")
                .Replace("ö", "oe")
                .Replace("ü", "ue")
                .Replace("ß", "ss");
        }
    }
}
