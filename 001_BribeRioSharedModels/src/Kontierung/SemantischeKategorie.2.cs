namespace BribeRio.SharedModels.Kontierung;

/// <summary>
/// Technisch stabile Klassenkette für semantische Kontierung.
///
/// Produktive Weiterentwicklungen müssen diese Werte ausschließlich
/// ergänzen, niemals umnummerieren: Der Wert wird im verschlüsselten ML.NET-
/// Modell und in validierungsbezogenen Nachweisdaten gespeichert.
/// </summary>
public enum SemantischeKategorie
{
    /// <summary>
    /// Only Unbekannt is explicit. The rest count up from 1 to Sonstiges = 19, and these numbers
    /// are stored in the model. Add new categories only after Sonstiges.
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
    Sonstiges
}
