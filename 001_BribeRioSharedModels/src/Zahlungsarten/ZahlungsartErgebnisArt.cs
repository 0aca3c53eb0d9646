/*
 * Lists seven outcomes of a payment-kind action, from missing permission to changed.
 */
namespace BribeRio.SharedModels.Zahlungsarten
{
    public enum ZahlungsartErgebnisArt
    {
        KeinRecht,
        Gewaehlt,
        Abgelehnt,
        NichtEingerichtet,
        Angelegt,
        Konflikt,
        Geaendert
    }
}
