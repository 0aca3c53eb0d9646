using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Bucht eine Ware Bestand am Artikel? Und was heißt es, wenn sie es nicht tut,
/// obwohl der Verwendungszweck einlagern wollte?
/// </summary>
public static class WareneingangLagerrelevanz
{
    /// <summary>
    /// Bestand bucht nur eine Position mit Artikel, die keine Dienstleistung ist.
    /// </summary>
    public static bool BuchtBestand(int produktId, bool istDienstleistung)
        => produktId > 0 && !istDienstleistung;

    /// <summary>
    /// Ist die Absicht eine Einlagerung? „Einlagern" und „Ersatzteilbestand" —
    /// die zwei Zwecke, die Bestand wollen.
    /// </summary>
    public static bool WillBestand(EinkaufVerwendungszweck zweck)
        => zweck == EinkaufVerwendungszweck.Einlagern
        || zweck == EinkaufVerwendungszweck.Ersatzteilbestand;

    /// <summary>Die drei Lagen der Ware am Wareneingang.</summary>
    public static WareneingangLagerLage Bestimme(int produktId, bool istDienstleistung, EinkaufVerwendungszweck zweck)
    {
        // Order matters: a stocked item wins regardless of purpose, so the purpose is only
        // consulted when no stock is booked.
        if (BuchtBestand(produktId, istDienstleistung)) return WareneingangLagerLage.BuchtBestand;
        // Only a missing item (id zero or negative) with a stocking purpose counts as intent
        // without item; a service with an item falls through to OhneBestand even if the purpose
        // wanted stock.
        if (produktId <= 0 && WillBestand(zweck)) return WareneingangLagerLage.AbsichtOhneArtikel;
        return WareneingangLagerLage.OhneBestand;
    }

    /// <summary>Der Textschlüssel der Lage — leer, wo nichts zu sagen ist.</summary>
    public static string TextSchluessel(WareneingangLagerLage lage) => lage switch
    {
        WareneingangLagerLage.OhneBestand => "Purchasing.Receipt.NoStock",
        WareneingangLagerLage.AbsichtOhneArtikel => "Purchasing.Receipt.NoStock.NoItem",
        _ => string.Empty,
    };

    /// <summary>Der Schlüssel des ausführlichen Tooltips.</summary>
    public static string TooltipSchluessel(WareneingangLagerLage lage) => lage switch
    {
        WareneingangLagerLage.OhneBestand => "Purchasing.Receipt.NoStock.Tooltip",
        WareneingangLagerLage.AbsichtOhneArtikel => "Purchasing.Receipt.NoStock.NoItem.Tooltip",
        _ => string.Empty,
    };
}
