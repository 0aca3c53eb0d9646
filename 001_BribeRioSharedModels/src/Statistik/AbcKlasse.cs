namespace BribeRio.SharedModels.Statistik
{
    /// <summary>
    /// ABC-Klasse eines Artikels innerhalb eines Zeitraums — Pareto: A = vorderste 80 % des
    /// Umsatzes (bzw. wertbezogen des Wareneinsatzes), B = die folgenden 15 %, C = der Rest.
    /// <see cref="Keine"/> bedeutet: im gewählten Zeitraum ohne Umsatz bzw. Einkauf.
    /// </summary>
    public enum AbcKlasse
    {
        /// <summary>
        /// A and B together cover 95 %, so C is the last 5 %. An unset value reads as Keine, not as
        /// C.
        /// </summary>
        Keine = 0,
        A = 1,
        B = 2,
        C = 3
    }
}
