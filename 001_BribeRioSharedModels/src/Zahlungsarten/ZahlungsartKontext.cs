/*
 * Names the five screens a payment-kind selection list can be built for.
 */
namespace BribeRio.SharedModels.Zahlungsarten
{
    public enum ZahlungsartKontext
    {
        Kunde,
        Rechnung,
        Vorgang,
        Eingangsbeleg,
        Eingangsbuch,
    }
}
