/*
 * Purchasing enums: data origin, invoiced state, order status, purchase kind, return status and
 * intended use; the last two carry German Description text for display.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels;

public enum BeschaffungsDatenherkunft
{
    Manuell = 0,
    KiWebsite = 1,
    ExcelCsvImport = 2,
    Gemischt = 3
}

public enum EinkaufBerechnetStatus
{
    NichtBerechnet = 0,
    TeilweiseBerechnet = 1,
    VollstaendigBerechnet = 2
}

/// <summary>
/// The numbers do not follow workflow order: Angefragt is 5 and Gesendet is 8, both after Storniert
/// at 4.
/// </summary>
public enum EinkaufBestellStatus
{
    Entwurf = 0,
    Bestellt = 1,
    TeilweiseGeliefert = 2,
    Geliefert = 3,
    Storniert = 4,
    Angefragt = 5,
    Abgeschlossen = 6,
    Zugestellt = 7,
    Gesendet = 8
}

public enum EinkaufKaufart
{
    AufRechnung = 0,
    Privatankauf = 1,
    OhneAnkaufsformular = 2,
    Barkauf = 3
}

public enum EinkaufRetoureStatus
{
    [Description("— keine Rücksendung —")] Keine = 0,
    [Description("Angekündigt")] Angekuendigt = 10,
    [Description("Versendet")] Versendet = 20,
    [Description("Beim Lieferanten")] BeimLieferanten = 30,
    [Description("Erledigt")] Erledigt = 40
}

/// <summary>
/// Values step by 10 with Sonstiges at 90; Unbestimmt at 0 is the default for an unset field.
/// </summary>
public enum EinkaufVerwendungszweck
{
    [Description("— nicht festgelegt —")] Unbestimmt = 0,
    [Description("Einlagern (Lagerbestand)")] Einlagern = 10,
    [Description("Ersatzteilbestand")] Ersatzteilbestand = 20,
    [Description("Eigenbedarf / Betriebsmittel")] Eigenbedarf = 30,
    [Description("Zu Händen an …")] ZuHaendenMitarbeiter = 40,
    [Description("Direkt für Laufkarte …")] DirektAuftrag = 50,
    [Description("Sonstiges")] Sonstiges = 90
}
