namespace BribeRio.SharedModels.Kontierung;

/// <summary>
/// Technische Warncodes. Die konkreten Anzeigetexte liegen im
/// Standard-Einträge-Modul; je Laufzeit- und Anzeigesprache existiert genau
/// ein Datensatz pro Code.
///
/// Nummern sind stabil. Sie stehen ausdrücklich nicht in den Feldern der
/// physischen Tabelle `T_KI_BUCHUNGS_WARNUNG`. Neue Codes werden am Ende ergänzt.
/// </summary>
public enum KontierungsWarnungCode
{
    /// <summary>
    /// Numbers are explicit and stable. New codes get the next number after 10.
    /// </summary>
    Allgemein = 0,
    UstNullDeutscherLieferant = 1,
    UstAbweichendPartner = 2,
    BetragUngewoehnlichHoch = 3,
    NeueKostenstellePartner = 4,
    GegenkontoUnbekannt = 5,
    SachkontoLeer = 6,
    SemantikNichtGemappt = 7,
    ConfidenceZuNiedrig = 8,
    MehrereSachkontenBelegkopf = 9,
    FachlichePruefung = 10
}
