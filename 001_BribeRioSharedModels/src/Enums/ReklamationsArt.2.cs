using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Art der Reklamation
/// </summary>
public enum ReklamationsArt
{
    /// <summary>Artikel defekt</summary>
    [Description("Artikel defekt")]
    ArtikelDefekt = 0,

    /// <summary>Artikel beschädigt</summary>
    [Description("Artikel beschädigt")]
    ArtikelBeschaedigt = 1,

    /// <summary>Transportschaden</summary>
    [Description("Transportschaden")]
    Transportschaden = 2,

    /// <summary>Falscher Artikel geliefert</summary>
    [Description("Falscher Artikel geliefert")]
    FalscherArtikelGeliefert = 3,

    /// <summary>Unvollständige Lieferung</summary>
    [Description("Unvollständige Lieferung")]
    UnvollstaendigeLieferung = 4,

    /// <summary>Qualitätsabweichung</summary>
    [Description("Qualitätsabweichung")]
    Qualitaetsabweichung = 5,

    /// <summary>Funktionsstörung</summary>
    [Description("Funktionsstörung")]
    Funktionsstoerung = 6,

    /// <summary>Optischer Mangel</summary>
    [Description("Optischer Mangel")]
    OptischerMangel = 7,

    /// <summary>Falsche Ausführung</summary>
    [Description("Falsche Ausführung")]
    FalscheAusfuehrung = 8,

    /// <summary>Leistung mangelhaft</summary>
    [Description("Leistung mangelhaft")]
    LeistungMangelhaft = 9,

    /// <summary>Termin oder Ablaufproblem</summary>
    [Description("Termin- oder Ablaufproblem")]
    TerminOderAblaufproblem = 10,

    /// <summary>Software- oder Konfigurationsproblem</summary>
    [Description("Software- oder Konfigurationsproblem")]
    SoftwareOderKonfigurationsproblem = 11,

    /// <summary>Wiederkehrender Fehler</summary>
    [Description("Wiederkehrender Fehler")]
    WiederkehrenderFehler = 12,

    /// <summary>Sonstiger Mangel</summary>
    [Description("Sonstiger Mangel")]
    SonstigerMangel = 13
}
