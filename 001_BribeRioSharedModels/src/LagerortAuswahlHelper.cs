using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Fachlogik zur Auswahl eines vorhandenen Lagerorts in Produkt-Editoren.
    /// </summary>
    public static class LagerortAuswahlHelper
    {
        /// <summary>
        /// Löst einen eingegebenen Text gegen eine bereits fachlich bestimmte Standard-
        /// Lagerort-Liste auf. Akzeptiert exakte Übereinstimmung (DisplayName oder Name,
        /// unabhängig von Groß-/Kleinschreibung) oder aber genau einen Teiltreffer. Bei
        /// Mehrdeutigkeit oder ohne Treffer bleibt aktuelleAuswahl unverändert, damit ein
        /// versehentlicher Tippfehler nicht den letzten gültigen Lagerort überschreibt.
        /// </summary>
        public static LagerOrt? AufloeseLagerort(string? text, IEnumerable<LagerOrt> lagerorte, LagerOrt? aktuelleAuswahl)
        {
            // Null is treated as empty. Whitespace-only input trims to nothing and returns
            // aktuelleAuswahl.
            var muster = (text ?? "").Trim();
            // A null sequence and null entries are tolerated. The list is materialized so both
            // passes read the same snapshot.
            var liste = (lagerorte ?? Enumerable.Empty<LagerOrt>())
                .Where(l => l != null)
                .ToList();
            if (muster.Length == 0 || liste.Count == 0) return aktuelleAuswahl;

            // Exakter Treffer (DisplayName oder Name) hat immer Vorrang.
            var exakt = liste.FirstOrDefault(l =>
                string.Equals(l.DisplayName, muster, StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(l.Name, muster, StringComparison.CurrentCultureIgnoreCase));
            // The first exact hit in list order wins, even if several entries share the name.
            if (exakt != null) return exakt;

            // Teiltreffer: nur übernehmen, wenn genau einer passt (0 oder >1 -> unverändert).
            var teil = liste.Where(l => LagerortSuche.Passt(l, muster)).Take(2).ToList();
            // Take(2) is enough to tell one hit from several. Example: "A" matching "Regal A1" and
            // "Regal A2" keeps the current choice.
            return teil.Count == 1 ? teil[0] : aktuelleAuswahl;
        }

        /// <summary>
        /// Bestimmt die Einfügeposition für einen neu angelegten Lagerort in einer bereits
        /// sortierten Liste (Standardlager zuerst, danach SortOrder, dann Name). Bei leerer
        /// Liste wird 0 geliefert, gehört der Lagerort hinter alle Einträge, die Anzahl
        /// der Einträge.
        /// </summary>
        public static int EinsortierenIndex(LagerOrt neu, IReadOnlyList<LagerOrt> sortierteListe)
        {
            if (neu == null) throw new ArgumentNullException(nameof(neu));
            // A null list is treated like an empty one.
            if (sortierteListe == null || sortierteListe.Count == 0) return 0;

            // Returns the first slot where neu sorts strictly before the entry. A new entry equal
            // to existing ones lands after them. This is only correct if the list is already
            // ordered by Vergleiche.
            for (var i = 0; i < sortierteListe.Count; i++)
            {
                if (Vergleiche(neu, sortierteListe[i]) < 0)
                    return i;
            }

            return sortierteListe.Count;
        }

        private static int Vergleiche(LagerOrt a, LagerOrt b)
        {
            // false sorts before true, so negating puts standard stores first.
            var std = (!a.IstStandardLager).CompareTo(!b.IstStandardLager);
            if (std != 0) return std;
            // A missing SortOrder ties with an explicit int.MaxValue, and the name then decides.
            var sort = (a.SortOrder ?? int.MaxValue).CompareTo(b.SortOrder ?? int.MaxValue);
            if (sort != 0) return sort;
            // A null name compares as empty, so it sorts first among otherwise equal entries.
            return string.Compare(a.Name ?? "", b.Name ?? "", StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
