namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Logische Lage beim Abschluss einer Wareneingang-Einlagerung.
/// </summary>
public enum WareneingangLagerLage
{
    /// <summary>Einlagerung in eine aktive Bucht mit positivem Bestand innerhalb des Zielabschnitts.</summary>
    BuchtBestand = 0,

    /// <summary>Zielabschnitt ohne positiven Bestand in einer aktiven Bucht.</summary>
    OhneBestand = 10,

    /// <summary>VZ-/Import-Absicht ohne ausgewählten Artikel; kein Lager-Istbestand.</summary>
    AbsichtOhneArtikel = 20,
}
