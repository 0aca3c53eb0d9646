namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
/// Technische Freigabeaktion für einen Lagerplatz. Der Anzeigetext ist getrennt
/// vom technischen Code, damit ein späteres Sprachpaket nichts parsen muss.
/// </summary>
public enum InventurFreigabeAktion
{
    /// <summary>
    /// Anlegen is 0 and the default action. Values are implicit, so append new actions only at the
    /// end.
    /// </summary>
    Anlegen,

    BereitsFreigegeben,

    NichtImUmfang,

    NichtMehrVorhanden,

    Archiviert,

    KonfliktEinzelinventur,

    KonfliktAndereKampagne,

    ErneutZaehlen,

    NichtErneutZaehlbar
}

/// <summary>
/// Technischer Zustand der übergreifenden Kampagnenbuchhaltung. Temporäre
/// Einzelinventuren, Zählungen und Prüfungen bleiben in eigenen Tabellen.
/// </summary>
public enum InventurKampagnePhase
{
    /// <summary>
    /// Vorbereitung is 0 and the default. Abgeschlossen (4) and Storniert (5) are the last two
    /// values.
    /// </summary>
    Vorbereitung,

    Zaehlung,

    Pruefung,

    BereitZumAbschluss,

    Abgeschlossen,

    Storniert
}
