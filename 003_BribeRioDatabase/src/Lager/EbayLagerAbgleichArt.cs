/*
 * Six outcome values with no explicit numbers, so OhneLagerplatz is 0 and is what an unset field
 * holds.
 */
namespace BribeRio.Database.Lager
{
    public enum EbayLagerAbgleichArt
    {
        OhneLagerplatz,
        PlatzZugeordnet,
        Abgeglichen,
        Unveraendert,
        PlatzGesperrt,
        InventurGesperrt,
    }
}
