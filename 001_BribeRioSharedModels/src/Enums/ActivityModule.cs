/*
 * Identifies which business area an activity concerns, with a German label per member through
 * DescriptionAttribute. All and System sit outside the consecutive 1–20 range of concrete modules.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Welches Modul/Model betrifft die Aktivität?
/// </summary>
public enum ActivityModule
{
    /// <summary>
    /// All takes value 0, which is also the default of an unset ActivityModule, so a missing
    /// assignment reads as All rather than as a concrete module.
    /// </summary>
    [Description("Alle Module")]
    All = 0,

    [Description("Rechnung")]
    Rechnung = 1,

    [Description("Angebot")]
    Angebot = 2,

    [Description("Auftrag")]
    Auftrag = 3,

    [Description("Lieferschein")]
    Lieferschein = 4,

    [Description("Bestellung")]
    Bestellung = 5,

    [Description("Kunde")]
    Kunde = 6,

    [Description("Lieferant")]
    Lieferant = 7,

    [Description("Produkt")]
    Produkt = 8,

    [Description("Lager")]
    Lager = 9,

    [Description("HR")]
    HR = 10,

    [Description("Versand")]
    Versand = 11,

    [Description("Buchhaltung")]
    Buchhaltung = 12,

    [Description("Maschinenverwaltung")]
    Maschinenverwaltung = 13,

    [Description("Werkstatt")]
    Werkstatt = 14,

    [Description("Archiv")]
    Archiv = 15,

    [Description("Einstellungen")]
    Einstellungen = 16,

    [Description("Benutzer")]
    Benutzer = 17,

    [Description("Dashboard")]
    Dashboard = 18,

    [Description("eBay")]
    Ebay = 19,

    [Description("Dienstleistung")]
    Dienstleistung = 20,

    /// <summary>
    /// System at 99 leaves 21 to 98 unassigned.
    /// </summary>
    [Description("System")]
    System = 99
}
