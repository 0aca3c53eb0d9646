namespace BribeRio.Database;

/// <summary>Ergebnis beim Speichern eines eBay-Angebots.</summary>
public enum EbayAngebotSchreibstatus
{
    Gespeichert,
    Konflikt,
    Fremd,
}
