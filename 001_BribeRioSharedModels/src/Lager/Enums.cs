namespace BribeRio.SharedModels.Lager;

/// <summary>
/// Higher values mean better availability (NichtVerfuegbar = 0 to Ok = 3), so comparing by size
/// gives a ranking.
/// </summary>
public enum LagerAmpelStatus
{
    NichtVerfuegbar = 0,
    Kritisch = 1,
    Warnung = 2,
    Ok = 3
}

/// <summary>
/// Grund eines bewerteten Korrekturausgangs aus dem Magazin.
/// Der erfasste Wert wird dabei zum Wareneinsatz verbucht.
/// </summary>
public enum LagerKorrekturTyp
{
    /// <summary>
    /// Numbers 0 to 3 are explicit. Sonstige = 3 is the last value.
    /// </summary>
    Inventurdifferenz = 0,
    SchwundVerlust = 1,
    Beschaedigung = 2,
    Sonstige = 3
}

/// <summary>
/// Durchsuchbare Artikelfelder.
/// </summary>
public enum LagerSuchFeld
{
    /// <summary>
    /// Keins is 0 and the default, meaning no field is selected.
    /// </summary>
    Keins,
    Bezeichnung,
    ArtikelNr,
    Ean,
    Barcode,
    HerstellerNr,
    Kennung,
    Hersteller,
    Vaterartikel
}

/// <summary>
/// Values are implicit, with Neu = 0 as the default. Add new states only at the end.
/// </summary>
public enum QrEtikettZustand
{
    Neu,
    Gedruckt,
    Zugeordnet,
    Ersetzt,
    Deaktiviert
}

/// <summary>
/// Bildschirmfilter der QR-Verwaltung.
/// </summary>
public enum QrEtikettFilter
{
    /// <summary>
    /// Filters do not map one-to-one to QrEtikettZustand. Inaktiv has no state of the same name,
    /// and Alle has none at all.
    /// </summary>
    Alle,
    Ungedruckt,
    Gedruckt,
    Zugeordnet,
    Inaktiv
}

/// <summary>
/// Darstellung von QR-Etiketten beim Druck.
/// </summary>
public enum QrDruckLayout
{
    /// <summary>
    /// Etikettendrucker is 0 and the default layout.
    /// </summary>
    Etikettendrucker,
    A4Bogen
}
