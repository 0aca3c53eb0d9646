using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Bezeichnet den Bearbeitungsstatus einer Korrektur.
/// </summary>
public enum Korrekturstatus
{
    /// <summary>
    /// Entwurf is 0, so a new correction without an explicit status starts as a draft.
    /// </summary>
    [Description("Entwurf")]
    Entwurf = 0,

    [Description("Geprüft")]
    Geprueft = 1,

    [Description("Freigegeben")]
    Freigegeben = 2,

    [Description("Versendet")]
    Versendet = 3,

    [Description("Gebucht")]
    Gebucht = 4,

    /// <summary>
    /// Storniert is 5, higher than Gebucht, so a higher number does not always mean further along.
    /// </summary>
    [Description("Storniert")]
    Storniert = 5,

    /// <summary>Wert, der beim Lesen alter Dokumente ohne Korrektur-Statusfeld verwendet wird.</summary>
    [Description("Unbekannt (Altbestand)")]
    LegacyUnbekannt = 99,
    Abgeschlossen = 100,
    None = 101,
    RueckgabeAngekuendigt = 102,
    VerbindlichGebucht = 103,
}
