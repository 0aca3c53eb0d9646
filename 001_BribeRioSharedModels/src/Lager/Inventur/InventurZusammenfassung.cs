/*
 * Builds the count summary of a storage-location inventory from its positions, using
 * InventurZaehlRegeln to decide whether a position is counted and to compute its difference.
 */
namespace BribeRio.SharedModels.Lager.Inventur
{
    /// <summary>Die Zählkopfzahlen einer Lagerplatz-Inventur, aus ihren Positionen gezählt.</summary>
    public sealed record InventurZusammenfassung(
        int PositionenGesamt,
        int Gezaehlt,
        int MitDifferenz,
        int Mehrbestaende,
        int Fehlbestaende)
    {
        /// <summary>Null-Einträge zählen nicht mit.</summary>
        public static InventurZusammenfassung Aus(IEnumerable<InventurPosition> positionen)
        {
            // A null sequence becomes an empty list, so every count in the result is zero.
            var liste = positionen?.Where(p => p is not null).ToList() ?? new List<InventurPosition>();
            // Positions without a difference are dropped, so the last three counts cover only
            // positions with a value; differences +2, -1 and 0 give MitDifferenz 2, Mehrbestaende
            // 1, Fehlbestaende 1.
            var differenzen = liste.Select(InventurZaehlRegeln.Differenz).Where(d => d.HasValue).Select(d => d!.Value).ToList();
            return new InventurZusammenfassung(
                liste.Count,
                liste.Count(InventurZaehlRegeln.IstGezaehlt),
                differenzen.Count(d => d != 0),
                differenzen.Count(d => d > 0),
                differenzen.Count(d => d < 0));
        }
    }
}
