using System;
using System.ComponentModel;

namespace BribeRio.SharedModels;

/// <summary>Anmeldeverfahren beim E-Mail-Server.</summary>
public enum EmailAnmeldung
{
    /// <summary>Anmeldung mit Benutzerkonto und Passwort.</summary>
    Passwort = 0,

    /// <summary>Microsoft 365 mit dem Konto dieses Benutzers per OAuth 2.0.</summary>
    Microsoft = 1,

    /// <summary>Google Workspace bzw. Gmail mit dem Konto dieses Benutzers per OAuth 2.0.</summary>
    Google = 2,
}

/// <summary>Protokoll zum Abrufen eines Postfachs.</summary>
public enum EmailEmpfangProtokoll
{
    /// <summary>IMAP.</summary>
    Imap = 0,

    /// <summary>POP3.</summary>
    Pop3 = 1,
}

/// <summary>Verschlüsselungsmodus einer Mail-Verbindung (IMAP/POP3 empfangen, SMTP senden).</summary>
public enum EmailSicherheit
{
    /// <summary>Die Verbindungsart ergibt sich aus dem Port.</summary>
    Auto = 0,

    /// <summary>Unverschlüsselt.</summary>
    Keine = 1,

    /// <summary>Erst unverschlüsselt verbinden, dann per STARTTLS verschlüsseln (regulär: Port 587).</summary>
    StartTls = 2,

    /// <summary>IMAPS/POP3S/SMTPS direkt verschlüsselt.</summary>
    SslDirekt = 3,
}

/// <summary>
/// Zweck einer E-Mail-Adresse/eines E-Mail-Kontos.
/// </summary>
public enum EmailKontoTyp
{
    /// <summary>
    /// Persönliches/eigenes Mitarbeiter-E-Mail-Konto.
    /// </summary>
    Persoenlich = 0,

    /// <summary>
    /// Funktionspostfach (gemeinsame Adresse für Abt. Support, Vertrieb, Customer-Center …).
    /// </summary>
    Funktionspostfach = 1,

    /// <summary>
    /// Nur zum Senden, kein Abruf des Postfachs.
    /// </summary>
    NurAbsender = 2,

    /// <summary>
    /// Systeminterner Absender.
    /// </summary>
    SystemAbsender = 3,

    /// <summary>
    /// Nur zum Abrufen, kein Versand.
    /// </summary>
    NurEmpfaenger = 4,
}

/// <summary>
/// Bearbeitungsstatus einer E-Mail.
/// </summary>
public enum EmailStatus
{
    /// <summary>Offen.</summary>
    Offen = 0,
    /// <summary>In Bearbeitung.</summary>
    InBearbeitung = 1,
    /// <summary>Wartet auf den Kunden.</summary>
    WartetAufKunde = 2,
    /// <summary>Erledigt.</summary>
    Erledigt = 3,
}

/// <summary>
/// Felder, in denen die E-Mail-Suche sucht.
/// </summary>
[Flags]
public enum EmailSuchFelder
{
    /// <summary>Kein Feld.</summary>
    Keine = 0,
    /// <summary>Betreff.</summary>
    Betreff = 1,
    /// <summary>Absender.</summary>
    Absender = 2,
    /// <summary>Empfänger.</summary>
    Empfaenger = 4,
    /// <summary>Nachrichtentext.</summary>
    Text = 8,
    /// <summary>Anhänge.</summary>
    Anhaenge = 16,
    /// <summary>Alle Felder.</summary>
    Alle = 31,
}
/// <summary>
/// Zieltyp einer Facebook-Seriendruck-Kampagne.
/// </summary>
public enum FacebookKampagneZielTyp
{
    /// <summary>Öffentlicher Eintrag im Seitenkanal (statt Einzelnachricht).</summary>
    Seiteneintrag = 0,
    /// <summary>Neuer Gesprächsanstoß mit Kontaktpflege.</summary>
    Gespraechsanstoss = 1,
}
/// <summary>
/// Status einer Facebook-Sendung je Empfänger.
/// </summary>
public enum FacebookSendStatus
{
    /// <summary>Die Sendung wurde akzeptiert.</summary>
    Sent = 0,
    /// <summary>Die Sendung ist fehlgeschlagen.</summary>
    Failed = 1,
    /// <summary>Der Versand wurde nicht zugelassen.</summary>
    Blocked = 2,
    /// <summary>Der Empfang ist vom Nutzer abgelehnt worden.</summary>
    Declined = 3,
    /// <summary>Das Empfängerpostfach war nicht erreichbar.</summary>
    Inbox = 4,
}
/// <summary>Abrechnungsstand einer Einkaufsposition.</summary>
public enum EinkaufBerechnetStatus
{
    /// <summary>
    /// Nicht berechnet.
    /// </summary>
    NichtBerechnet = 0,
    /// <summary>
    /// Teilweise berechnet.
    /// </summary>
    TeilweiseBerechnet = 1,
    /// <summary>
    /// Vollständig berechnet.
    /// </summary>
    VollstaendigBerechnet = 2,
}
/// <summary>
/// Bestellstatus einer Lieferantenbestellung.
/// </summary>
public enum EinkaufBestellStatus
{
    /// <summary>
    /// Entwurf, noch nicht bestellt.
    /// </summary>
    Entwurf = 0,
    /// <summary>
    /// Beim Lieferanten bestellt.
    /// </summary>
    Bestellt = 1,
    /// <summary>
    /// Teilweise geliefert.
    /// </summary>
    TeilweiseGeliefert = 2,
    /// <summary>
    /// Geliefert.
    /// </summary>
    Geliefert = 3,
    /// <summary>
    /// Storniert.
    /// </summary>
    Storniert = 4,
    /// <summary>
    /// Beim Lieferanten angefragt.
    /// </summary>
    Angefragt = 5,
    /// <summary>
    /// Abgeschlossen.
    /// </summary>
    Abgeschlossen = 6,
    /// <summary>
    /// Zugestellt.
    /// </summary>
    Zugestellt = 7,
    /// <summary>
    /// Gesendet.
    /// </summary>
    Gesendet = 8,
    Reklamation = 9,
}
/// <summary>
/// Wie der Kauf rechtlich zustande kam.
/// </summary>
public enum EinkaufKaufart
{
    /// <summary>Auf Rechnung / per Überweisung.</summary>
    AufRechnung = 0,
    /// <summary>Privatankauf von einer Privatperson — Ankaufsformular liegt vor.</summary>
    Privatankauf = 1,
    /// <summary>Ankauf ohne Ankaufsformular.</summary>
    OhneAnkaufsformular = 2,
    /// <summary>Barkauf.</summary>
    Barkauf = 3,
}
/// <summary>
/// Geschäftsvorfall einer Einkaufsposition.
/// </summary>
public enum EinkaufGeschaeftsvorfall
{
    /// <summary>Reguläre Einkaufsposition.</summary>
    Einkauf = 0,
    /// <summary>Rücknahme.</summary>
    Ruecknahme = 1,
    /// <summary>Garantiefall.</summary>
    Garantie = 2,
    /// <summary>Reklamation — Ware ist beanstandet.</summary>
    Reklamation = 3,
    /// <summary>Ersatzlieferung.</summary>
    Ersatz = 4,
    /// <summary>Umtausch.</summary>
    Umtausch = 5,
}
/// <summary>
/// Verwendungszweck einer Einkaufsposition: wohin die Ware nach der Lieferung geht.
/// </summary>
public enum EinkaufVerwendungszweck
{
    /// <summary>
    /// Nicht festgelegt.
    /// </summary>
    [Description("— nicht festgelegt —")]
    Unbestimmt = 0,
    /// <summary>Einlagern: Ware geht in den Lagerbestand.</summary>
    [Description("Einlagern (Lagerbestand)")]
    Einlagern = 10,
    /// <summary>Ersatzteilbestand für Reparaturen.</summary>
    [Description("Ersatzteilbestand")]
    Ersatzteilbestand = 20,
    /// <summary>Eigenbedarf / Betriebsmittel.</summary>
    [Description("Eigenbedarf / Betriebsmittel")]
    Eigenbedarf = 30,
    /// <summary>Für einen Mitarbeiter bestimmt.</summary>
    [Description("Zu Händen an …")]
    ZuHaendenMitarbeiter = 40,
    /// <summary>Direkt für eine Laufkarte.</summary>
    [Description("Direkt für Laufkarte …")]
    DirektAuftrag = 50,
    /// <summary>Sonstiger Zweck.</summary>
    [Description("Sonstiges")]
    Sonstiges = 90,
}
/// <summary>
/// Rücksende-Status einer Einkaufsposition.
/// </summary>
public enum EinkaufRetoureStatus
{
    /// <summary>Keine Rücksendung.</summary>
    [Description("— keine Rücksendung —")]
    Keine = 0,
    /// <summary>Rücksendung angekündigt.</summary>
    [Description("Angekündigt")]
    Angekuendigt = 10,
    /// <summary>An den Lieferanten versendet.</summary>
    [Description("Versendet")]
    Versendet = 20,
    /// <summary>Beim Lieferanten eingegangen.</summary>
    [Description("Beim Lieferanten")]
    BeimLieferanten = 30,
    /// <summary>Rücksendung erledigt.</summary>
    [Description("Erledigt")]
    Erledigt = 40,
}
/// <summary>
/// Status einer Analyse.
/// </summary>
public enum AnalyseStatus
{
    /// <summary>Noch nicht analysiert.</summary>
    NichtAnalysiert = 0,
    /// <summary>Analyse läuft.</summary>
    Laeuft = 1,
    /// <summary>Analyse abgeschlossen.</summary>
    Abgeschlossen = 2,
    /// <summary>Fehler aufgetreten.</summary>
    Fehler = 3,
}
/// <summary>
/// Art des automatisch erzeugten Dokuments.
/// </summary>
public enum AutomatisierungTyp
{
    /// <summary>Rechnung an Kunden.</summary>
    [Description("Rechnung")]
    Rechnung = 0,
    /// <summary>Angebot an Kunden.</summary>
    [Description("Angebot")]
    Angebot = 1,
    /// <summary>Bestellung bei Lieferanten.</summary>
    [Description("Lieferantenbestellung")]
    EinkaufBestellung = 2,
    StrengeFolge = 3,
    [Description("Jahresabschluss")]
    Jahresabschluss = 4,
}
/// <summary>
/// Wiederholungsintervall einer Automatisierung.
/// </summary>
public enum AutomatisierungIntervall
{
    /// <summary>Täglich.</summary>
    [Description("Täglich")]
    Taeglich = 0,
    /// <summary>Wöchentlich.</summary>
    [Description("Wöchentlich")]
    Woechentlich = 1,
    /// <summary>Monatlich.</summary>
    [Description("Monatlich")]
    Monatlich = 2,
    /// <summary>Quartalsweise.</summary>
    [Description("Quartalsweise")]
    Quartalsweise = 3,
    /// <summary>Jährlich.</summary>
    [Description("Jährlich")]
    Jaehrlich = 4,
}
/// <summary>
/// Status eines Automatisierungslauf-Eintrags.
/// </summary>
public enum AutomatisierungLaufStatus
{
    /// <summary>Erfolgreich ausgeführt.</summary>
    [Description("Erledigt")]
    Erledigt = 0,
    /// <summary>Nicht ausgeführt.</summary>
    [Description("Übersprungen")]
    Uebersprungen = 1,
}
/// <summary>Status einer Bankabstimmung.</summary>
public enum BankAbstimmungStatus
{
    /// <summary>Offen.</summary>
    Offen = 0,
    /// <summary>Abgeschlossen.</summary>
    Abgeschlossen = 1,
}
/// <summary>Welches Logo ein Bericht trägt.</summary>
public enum BerichtLogoVorgabe
{
    /// <summary>BribeRio-Logo.</summary>
    BribeRio = 0,
    /// <summary>Firmenlogo.</summary>
    Firma = 1,
    /// <summary>Kein Logo.</summary>
    Keins = 2,
}
/// <summary>
/// Herkunft der Beschaffungsdaten.
/// </summary>
public enum BeschaffungsDatenherkunft
{
    /// <summary>Manuell eingetragen.</summary>
    Manuell = 0,
    /// <summary>KI-Recherche.</summary>
    KiWebsite = 1,
    /// <summary>Excel-/CSV-Import.</summary>
    ExcelCsvImport = 2,
    /// <summary>Gemischt.</summary>
    Gemischt = 3,
}
/// <summary>Abschreibungsmethode im Anlagenverzeichnis.</summary>
public enum AfaMethode
{
    /// <summary>Lineare Abschreibung.</summary>
    Linear = 1,
    /// <summary>Geringwertiges Wirtschaftsgut.</summary>
    GeringwertigesWirtschaftsgut = 2,
    /// <summary>Sammelposten.</summary>
    Sammelposten = 3,
    /// <summary>Degressive Abschreibung.</summary>
    Degressiv = 4,
    /// <summary>Elektrofahrzeug.</summary>
    Elektrofahrzeug = 5,
}
/// <summary>Art des Anlagenabgangs: Verkauf, Verschrottung oder Entnahme.</summary>
public enum AnlageAbgangArt
{
    /// <summary>Verkauf.</summary>
    Verkauf = 1,
    /// <summary>Verschrottung.</summary>
    Verschrottung = 2,
    /// <summary>Entnahme.</summary>
    Entnahme = 3,
}
/// <summary>Umgang mit dem XML-Anhang einer E-Rechnung.</summary>
public enum ERechnungAnhangAktion
{
    /// <summary>Keine Aktion.</summary>
    Nichts = 0,
    /// <summary>XML in die PDF einbetten.</summary>
    XmlInPdfEinbetten = 1,
    /// <summary>Bestehenden XML-Anhang aus der PDF entfernen.</summary>
    XmlAusPdfEntfernen = 2,
    /// <summary>XML als eigenen Anhang anfügen.</summary>
    XmlSeparatAnhaengen = 3,
}
