using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Lager.Belegkette;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Aggregierte Korrektur-Ausgangslage für die Mengenkorrektur: beglichener Betrag, Storno-Status,
/// korrigierter Betrag, OP-Bild, Mahnkosten und Lagerstand-Snapshot. Pure Datenstruktur, kein I/O.
/// </summary>
/// <param name="BeglichenerBetrag">Beglichener Betrag des korrigierten Belegs.</param>
/// <param name="IstStorniert">Ob der korrigierte Beleg storniert ist.</param>
public sealed record KorrekturAusgangslage(
    decimal BeglichenerBetrag,
    bool IstStorniert)
{
    /// <summary>
    /// These members are init-only, so values outside the constructor are set once in an
    /// initializer or through a with-expression.
    /// </summary>
    public decimal KorrigierterBetrag { get; init; }
    public OffenePostenErgebnis? OffenePosten { get; init; }
    public decimal Mahnkosten { get; init; }
    public BelegketteLagerstand? Lagerstand { get; init; }

    /// <summary>
    /// One shared instance with zero paid, not cancelled, and every other member at its default.
    /// </summary>
    public static KorrekturAusgangslage Unbelastet { get; } = new(0m, false);
}
