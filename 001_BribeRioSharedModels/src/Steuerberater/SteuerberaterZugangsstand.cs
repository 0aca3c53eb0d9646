namespace BribeRio.SharedModels.Steuerberater
{
    public enum SteuerberaterZugangsstand
    {
        Eingeladen,
        Abgelaufen,
        Aktiv,
        Zurueckgezogen,
        Abgelehnt,
        Entzogen,
    }
}
