/*
 * Kinds of document line, each pinned to an explicit number from 0 to 4.
 */
namespace BribeRio.SharedModels.Positionen
{
    /// <summary>Art einer Belegposition.</summary>
    public enum PositionsArt
    {
        Produkt = 0,
        Dienstleistung = 1,
        Frei = 2,
        Versand = 3,
        Leerzeile = 4
    }
}
