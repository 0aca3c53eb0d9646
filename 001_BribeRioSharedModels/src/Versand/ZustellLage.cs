/*
 * Delivery situation of a shipment. Unbekannt (0) is the default, and values 7 to 9 mean not set
 * up, not retrievable or dropped.
 */
namespace BribeRio.SharedModels.Versand
{
    public enum ZustellLage
    {
        Unbekannt = 0,
        Unterwegs = 1,
        Geplant = 2,
        Morgen = 3,
        Heute = 4,
        Ueberfaellig = 5,
        Zugestellt = 6,
        NichtEingerichtet = 7,
        NichtAbrufbar = 8,
        Entfallen = 9,
    }
}
