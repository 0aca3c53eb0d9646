/*
 * Lists the quick purchase input fields: supplier, quantity, price, location.
 */
namespace BribeRio.SharedModels.Einkauf
{
    public enum SchnellEinkaufFeld
    {
        Lieferant,
        Menge,
        EkPreis,
        Lagerort
    }
}
