namespace BribeRio.Database;

/// <summary>Ergebnis beim Löschen eines eBay-Angebotsentwurfs.</summary>
public enum EbayAngebotLoeschstatus
{
    Geloescht,
    Fehlt,
    Konflikt,
    KeinEntwurf,
}
