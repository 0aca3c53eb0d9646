namespace BribeRio.SharedModels.Kontierung;

/// <summary>
/// Fachliche Zielkategorie aus Positionstext und Position.Kategorie.
/// Keine SKR-Kontonummer in dieser Datei enthalten.
/// </summary>
public enum SemantischeKategorie
{
    /// <summary>
    /// Unbekannt is 0, so an unset category reads as unknown. The rest count up in declaration
    /// order.
    /// </summary>
    Unbekannt = 0,
    Versand,
    IT_Software_Cloud,
    IT_Hardware,
    Fahrzeugkosten,
    Werbung,
    Buerobedarf,
    Buerohausstattung,
    Wareneinkauf,
    Raumkosten,
    Energie,
    Telekommunikation,
    Betriebsbedarf,
    WerkzeugMaschinen,
    BeratungDienstleistung,
    Versicherung,
    GebuehrenBeitraege,
    BankGebuehren,
    LohnGehalt,
    Sonstiges,
}
