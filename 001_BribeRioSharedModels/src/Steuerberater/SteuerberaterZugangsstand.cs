/*
 * Access states of a tax advisor: invited, active, expired, declined, withdrawn or revoked.
 */
namespace BribeRio.SharedModels.Steuerberater
{
    public enum SteuerberaterZugangsstand
    {
        Eingeladen,
        Aktiv,
        Abgelaufen,
        Abgelehnt,
        Zurueckgezogen,
        Entzogen,
    }
}
