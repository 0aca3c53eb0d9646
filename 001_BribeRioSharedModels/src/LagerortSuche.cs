using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Durchsucht einen bereits geladenen Lagerort-Bestand lokal. Heuhaufen = Name +
    /// Kurzcode + TechnischeId + Anzeigename + Bereich + Gebaeude + Regal + Platz +
    /// Untereinheit + Feinposition + QR-Code + Beschreibung + Bemerkungen,
    /// case-insensitiv, tokenisiert (alle Tokens muessen vorkommen). Plattformneutral.
    /// </summary>
    public static class LagerortSuche
    {
        /// <summary>
        /// Passt der gesuchte Text auf diesen Lagerort? true bei leerem/null
        /// Suchtext (kein Filter) oder wenn jeder Leerzeichen-getrennte Begriff irgendwo
        /// in der Heuhaufen-Konkatenation vorkommt (case-insensitiv).
        /// </summary>
        public static bool Passt(LagerOrt? ort, string? suche)
        {
            // A null location never matches, not even an empty search.
            if (ort == null) return false;
            if (string.IsNullOrWhiteSpace(suche)) return true;

            var heuhaufen = Heuhaufen(ort);
            // A null separator array splits on any whitespace character, and empty entries from
            // runs of spaces are dropped. Example: "Halle  3" gives ["Halle", "3"].
            var begriffe = suche.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
            foreach (var token in begriffe)
            {
                // Each token may match a different field. Example: "Halle 3" matches Gebaeude
                // "Halle" with Regal "3".
                if (heuhaufen.IndexOf(token, StringComparison.CurrentCultureIgnoreCase) < 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Liefert die Lagerorte, auf die der Suchtext passt, als Liste. Die Reihenfolge der
        /// übergebenen Sequence bleibt erhalten. null/leere Liste toleriert.
        /// </summary>
        public static List<LagerOrt> Filtern(IEnumerable<LagerOrt>? orte, string? suche)
        {
            return (orte ?? Enumerable.Empty<LagerOrt>())
                .Where(o => Passt(o, suche))
                .ToList();
        }

        private static string Heuhaufen(LagerOrt o)
        {
            var teile = new[]
            {
                o.Name,
                o.Kurzcode,
                o.TechnischeId,
                o.Anzeigename,
                o.Bereich,
                o.Gebaeude,
                o.Regal,
                o.Platz,
                o.Untereinheit,
                o.Feinposition,
                o.QRCode,
                o.Beschreibung,
                o.Bemerkungen
            };
            // Blank fields are dropped. Tokens contain no whitespace and the separator is a space,
            // so a token never matches across two fields.
            return string.Join(" ", teile.Where(s => !string.IsNullOrWhiteSpace(s)));
        }
    }
}
