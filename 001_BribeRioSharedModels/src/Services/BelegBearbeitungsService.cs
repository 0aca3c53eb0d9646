/*
 * Enums for document editing: source of the delivery address, quantity-guard violations and effect
 * classes, how positions are taken over, whether a position acts by quantity or by value,
 * price-conversion errors and price agreement.
 */
namespace BribeRio.SharedModels.Services;

/// <summary>
/// Numbering starts at 1, so default(LieferanschriftQuelle) is 0 and matches no named member.
/// </summary>
public enum LieferanschriftQuelle
{
    Beleg = 1,
    Kundenstamm = 2,
    RechnungsanschriftGespiegelt = 3,
}

public enum MengenGuardVerstoss
{
    KeineMengenaenderung,
    RestmengeUeberschritten,
    VorgaengerBlockiert,
    RestwertUeberschritten,
}

public enum MengenwirksamkeitsKlasse
{
    Wirksam,
    Unwirksam,
    Blockierend,
}

public enum PositionsUebernahmeart
{
    Bearbeiten,
    KorrekturOderStorno,
    UnabhaengigeKopie,
    FachlicheAbleitungMitQuellbezug,
}

public enum Positionswirkung
{
    Mengenbezogen,
    Wertbezogen,
}

/// <summary>
/// KeinFehler is member 0, so an unset value reads as no error.
/// </summary>
public enum PreisumrechnungFehler
{
    KeinFehler,
    BeidePreiseFehlen,
    SteuersatzFehlt,
}

public enum Preisvereinbarung
{
    Netto,
    FesterBrutto,
}
