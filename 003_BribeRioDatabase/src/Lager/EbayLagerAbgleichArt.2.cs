namespace BribeRio.Database.Lager;

/// <summary>
/// Ergebnis des Lagerplatz-Abgleichs eines eBay-Artikels.
/// </summary>
public enum EbayLagerAbgleichArt
{
    /// <summary>Der Artikel hat keinen Soll-Lagerplatz.</summary>
    OhneLagerplatz = 0,

    /// <summary>Dem Artikel wurde ein Lagerplatz zugeordnet.</summary>
    PlatzZugeordnet,

    /// <summary>Der Istplatz entspricht dem Soll.</summary>
    Abgeglichen,

    /// <summary>Der Lagerplatz bleibt unverändert.</summary>
    Unveraendert,

    /// <summary>Der Soll-Lagerplatz ist gesperrt.</summary>
    PlatzGesperrt,

    /// <summary>Der Soll-Lagerplatz ist durch eine offene Inventur gesperrt.</summary>
    InventurGesperrt
}
