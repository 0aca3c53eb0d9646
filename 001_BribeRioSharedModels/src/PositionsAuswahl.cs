using BribeRio.SharedModels.Versand;

namespace BribeRio.SharedModels
{
    /// <summary>Filter für Belegpositionen: ohne Leerzeilen, ohne Versandzeilen. Null-Einträge fallen weg.</summary>
    public static class PositionsAuswahl
    {
        /// <summary>
        /// A null source yields an empty sequence instead of throwing. Filtering is deferred, so
        /// the source is read only when the result is enumerated.
        /// </summary>
        public static IEnumerable<DokumentPositionSnapshot> ExcludeLeerzeilen(this IEnumerable<DokumentPositionSnapshot> positionen)
            => (positionen ?? Enumerable.Empty<DokumentPositionSnapshot>()).Where(p => p != null && !ZeilentypExtensions.IstLeerzeile(p));

        public static IEnumerable<DokumentPositionSnapshot> ExcludeVersand(this IEnumerable<DokumentPositionSnapshot> positionen)
            => (positionen ?? Enumerable.Empty<DokumentPositionSnapshot>()).Where(p => p != null && !ZeilentypExtensions.IstVersand(p));

        /// <summary>
        /// The Produkt overloads apply the same rules through the product's own IstLeerzeile and
        /// IstVersand flags.
        /// </summary>
        public static IEnumerable<Produkt> ExcludeLeerzeilen(this IEnumerable<Produkt> positionen)
            => (positionen ?? Enumerable.Empty<Produkt>()).Where(p => p != null && !p.IstLeerzeile);

        public static IEnumerable<Produkt> ExcludeVersand(this IEnumerable<Produkt> positionen)
            => (positionen ?? Enumerable.Empty<Produkt>()).Where(p => p != null && !p.IstVersand);
    }
}
