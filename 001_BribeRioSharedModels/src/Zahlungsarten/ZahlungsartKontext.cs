namespace BribeRio.SharedModels.Zahlungsarten
{
    public enum ZahlungsartKontext
    {
        Kunde,
        Rechnung,
        Eingangsbeleg,
        Eingangsbuch,
        Vorgang,
    }
}
