/*
 * Lists the kinds of defect or complaint, from item faults through delivery and service problems
 * to software issues, each with an explicit value from 0 to 13 and a German label in its
 * Description attribute.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum ReklamationsArt
{
    [Description("Artikel defekt")]
    ArtikelDefekt = 0,

    [Description("Artikel beschädigt")]
    ArtikelBeschaedigt = 1,

    [Description("Transportschaden")]
    Transportschaden = 2,

    [Description("Falscher Artikel geliefert")]
    FalscherArtikelGeliefert = 3,

    [Description("Unvollständige Lieferung")]
    UnvollstaendigeLieferung = 4,

    [Description("Qualitätsabweichung")]
    Qualitaetsabweichung = 5,

    [Description("Funktionsstörung")]
    Funktionsstoerung = 6,

    [Description("Optischer Mangel")]
    OptischerMangel = 7,

    [Description("Falsche Ausführung")]
    FalscheAusfuehrung = 8,

    [Description("Leistung mangelhaft")]
    LeistungMangelhaft = 9,

    [Description("Termin- oder Ablaufproblem")]
    TerminOderAblaufproblem = 10,

    [Description("Software- oder Konfigurationsproblem")]
    SoftwareOderKonfigurationsproblem = 11,

    /// <summary>
    /// The enum is not a flag set and 12 is not a separate bit, so one value cannot mark a
    /// complaint as both recurring and, say, Funktionsstoerung.
    /// </summary>
    [Description("Wiederkehrender Fehler")]
    WiederkehrenderFehler = 12,

    [Description("Sonstiger Mangel")]
    SonstigerMangel = 13,
}
