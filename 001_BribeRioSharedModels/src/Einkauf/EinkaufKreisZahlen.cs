using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Die Nummern aus den Kreisen eines Bilds, wie sie in den Bildbeschriftungen stehen.
    /// </summary>
    public static class EinkaufKreisZahlen
    {
        /// <summary>Die kleinste und die größte Zahl, die zählt.</summary>
        public const int Kleinste = 2;
        /// <summary>
        /// 0, 1 and numbers above 99 are ignored. The pattern only matches one or two digits
        /// anyway.
        /// </summary>
        public const int Groesste = 99;

        /// <summary>
        /// Only matches a figure whose whole content is the number with optional whitespace. Any
        /// other text inside the tags yields nothing.
        /// </summary>
        private static readonly Regex AlleinImBild = new(
            @"<figure>\s*(\d{1,2})\s*</figure>",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Die Zahlen aus den Bildbeschriftungen – in der Reihenfolge, in der sie stehen.
        /// Nur Zahlen von <see cref="Kleinste"/> bis <see cref="Groesste"/> zählen.
        /// </summary>
        public static IReadOnlyList<int> Aus(IEnumerable<string> texte)
        {
            var zahlen = new List<int>();
            // A null sequence gives an empty list. Null or empty texts are skipped.
            if (texte == null) return zahlen;
            foreach (var text in texte)
            {
                if (string.IsNullOrEmpty(text)) continue;
                // NumberStyles.None accepts plain digits only, matching what the pattern captures.
                // Duplicates are kept in the order they appear.
                foreach (Match m in AlleinImBild.Matches(text))
                    if (int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture,
                            out var zahl)
                        && zahl >= Kleinste && zahl <= Groesste)
                        zahlen.Add(zahl);
            }
            return zahlen;
        }
    }
}
