namespace BribeRio.Database;

/// <summary>Ergebnis beim Speichern einer eBay-Angebotsvorlage.</summary>
public enum EbayAngebotsvorlageSchreibstatus
{
    Gespeichert,
    Konflikt,
    NameVergeben,
    ZuViele,
    Fremd,
}
