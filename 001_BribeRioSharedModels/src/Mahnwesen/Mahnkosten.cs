using System;

namespace BribeRio.SharedModels.Mahnwesen
{
    /// <summary>
    /// Aktueller Stand der Kosten eines Vorgangs: Gebühren, Verzugszinsen und Pauschale; die Summe umfasst alle drei.
    /// </summary>
    public sealed record MahnkostenStand(decimal Gebuehren, decimal Zinsen, decimal Pauschale)
    {
        /// <summary>Noch kein Kostenereignis: alle Posten stehen auf 0,00 €.</summary>
        public static readonly MahnkostenStand Keine = new MahnkostenStand(0, 0, 0);

        /// <summary>
        /// Computed on each access, so a copy made with "with" never carries a stale sum.
        /// </summary>
        public decimal Summe => Gebuehren + Zinsen + Pauschale;
    }

    /// <summary>Ein Schreiben mit seinen Kosten: Stufe, Datum, Gebühr, Zinsen und Pauschale.</summary>
    public sealed record MahnkostenSchreiben(int Stufe, DateTime Datum, decimal Gebuehr, decimal Zinsen, decimal Pauschale)
        : IMahnkostenSchreiben;
}
