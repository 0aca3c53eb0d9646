namespace BribeRio.SharedModels;

/// <summary>
/// Every value is numbered explicitly, so renumbering changes the meaning of every number already
/// in use.
/// </summary>
public enum EuerAbzugsart
{
    /// <summary>
    /// Zero is the enum default, so an unset value reads as not specified.
    /// </summary>
    NichtAngegeben = 0,
    VollAbziehbar = 1,
    BeschraenktBewirtung = 2,
    BeschraenktGeschenk = 3,
    BeschraenktReise = 4,
    BeschraenktKfz = 5,
    BeschraenktArbeitszimmer = 6,
    NichtAbziehbar = 7,
}
/// <summary>
/// E-Mail-Sendestatus für Protokollierung.
/// </summary>
public enum EmailSendStatus
{
    /// <summary>Alle Empfänger erfolgreich.</summary>
    Sent = 0,
    /// <summary>Versand fehlgeschlagen.</summary>
    Failed = 1,
    /// <summary>Mindestens ein Empfänger fehlgeschlagen.</summary>
    Partial = 2,
    /// <summary>Unbekannt.</summary>
    Unknown = 3,
}
/// <summary>
/// Empfänger-Zustellstatus pro Empfängerzeile.
/// </summary>
public enum EmailEmpfaengerZustellStatus
{
    /// <summary>Nur versendet, noch keine DSN empfangen.</summary>
    Versendet = 0,
    /// <summary>Zustellung verzögert.</summary>
    Verzoegert = 1,
    /// <summary>Unzustellbar (Hard-Bounce).</summary>
    Unzustellbar = 2,
    /// <summary>Erfolgreich zugestellt.</summary>
    Zugestellt = 3,
    /// <summary>Sonstiger Fehlercode.</summary>
    Fehlgeschlagen = 4,
    /// <summary>Als Spam eingestuft.</summary>
    SpamGefiltert = 5,
    /// <summary>In Quarantäne.</summary>
    Quarantaene = 6,
    /// <summary>Unterdrückt.</summary>
    Unterdrueckt = 7,
    /// <summary>Kein DSN über diesen Empfänger eingegangen.</summary>
    Unklar = 8,
}
/// <summary>
/// Priorität eines Kunden.
/// </summary>
public enum KundenPrioritaet
{
    /// <summary>Unkritisch.</summary>
    Unkritisch,
    /// <summary>Standardkunde.</summary>
    Standardkunde,
    /// <summary>Gute Rechnung, weniger gute Qualität.</summary>
    GuteRechnungWenigerQualitaet,
    /// <summary>Weniger gute Rechnung, gute Qualität.</summary>
    WenigerGuteRechnungGuteQualitaet,
    /// <summary>Gute Rechnung und gute Qualität.</summary>
    GuteRechnungUndGuteQualitaet,
    /// <summary>Kritischer Kunde.</summary>
    Kritisch,
}
