/*
 * E-mail enums: per-recipient delivery state, account kind, send result, connection security,
 * handling status, and e-invoice attachment action.
 */
namespace BribeRio.SharedModels;

/// <summary>
/// Five member names match the text constants in ZustellStatusWerte, which also defines a partial
/// state not listed here.
/// </summary>
public enum EmailEmpfaengerZustellStatus
{
    Versendet = 0,
    Verzoegert = 1,
    Unzustellbar = 2,
    Zugestellt = 3,
    Fehlgeschlagen = 4,
    SpamGefiltert = 5,
    Quarantaene = 6,
    Unterdrueckt = 7
}

public enum EmailKontoTyp
{
    Persoenlich = 0,
    Funktionspostfach = 1,
    NurAbsender = 2,
    SystemAbsender = 3,
    NurEmpfaenger = 4
}

public enum EmailSendStatus
{
    Sent = 0,
    Failed = 1
}

public enum EmailSicherheit
{
    Auto = 0,
    Keine = 1,
    StartTls = 2,
    SslDirekt = 3
}

public enum EmailStatus
{
    Offen = 0,
    InBearbeitung = 1,
    WartetAufKunde = 2,
    Erledigt = 3
}

public enum ERechnungAnhangAktion
{
    Nichts = 0,
    XmlInPdfEinbetten = 1,
    XmlAusPdfEntfernen = 2,
    XmlSeparatAnhaengen = 3
}
