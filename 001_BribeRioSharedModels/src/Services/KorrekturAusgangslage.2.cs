using BribeRio.SharedModels.Lager.Belegkette;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// Ausgangslage einer Korrektur (Storno/Berichtigung): die bereits beglichene Summe der
    /// Vorrechnung, ihr Storno-Status, der korrigierte Betrag und der Lagerstand.
    /// </summary>
    public sealed record KorrekturAusgangslage(
        decimal BeglichenerBetrag,
        bool IstStorniert)
    {
        /// <summary>
        /// KorrigierterBetrag stays 0 and Lagerstand stays null here, because neither is set by the
        /// constructor.
        /// </summary>
        public static KorrekturAusgangslage Unbelastet { get; } = new(0m, false);

        /// <summary>
        /// Der korrigierte Betrag der Vorrechnung.
        /// </summary>
        public decimal KorrigierterBetrag { get; init; }

        /// <summary>
        /// Lagerstand aus der Belegkette zur Quellposition.
        /// </summary>
        public BelegketteLagerstand? Lagerstand { get; init; }
    }
}
