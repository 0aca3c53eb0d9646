using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Bearbeitungsstand eines Auftrags aus Sicht des Unternehmens. Ergaenzung zu
/// <see cref="AuftragStatus"/>; nichts wird ersetzt oder umbenannt.
/// Die Werte 0-4 sind fest vergeben; nur Anhaengen ab 5, nie umsortieren oder entfernen.
/// </summary>
public enum AuftragBearbeitungsstatus
{
    /// <summary>
    /// Keep in step with AuftragStatus by name, not by number: Offen and InBearbeitung have
    /// different values there.
    /// </summary>
    [Description("Entwurf")]
    Entwurf = 0,

    [Description("Offen")]
    Offen = 1,

    [Description("Bestätigt")]
    Bestaetigt = 2,

    [Description("In Bearbeitung")]
    InBearbeitung = 3,

    [Description("Abgeschlossen")]
    Abgeschlossen = 4,
}
