using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Lebenszyklusstatus eines Lieferscheins.
/// Entwurf ist der Standardzustand bei der Erstellung;
/// automatische Status-Updates (Teilrückgabe etc.) überschreiben Entwurf nicht.
/// </summary>
public enum LieferscheinStatus
{
    /// <summary>
    /// Offen is 0 even though the summary names Entwurf as the starting state, so a default value
    /// is not a draft; Entwurf must be set explicitly.
    /// </summary>
    [Description("Offen")]
    Offen = 0,

    /// <summary>Vorhanden für Proxy-/Legacy-Kompatibilität; dokumentenbasiert nicht zuverlässig ableitbar.</summary>
    [Description("Teilweise zurückgegeben")]
    TeilweiseZurueck = 1,

    /// <summary>Vorhanden für Proxy-/Legacy-Kompatibilität; dokumentenbasiert nicht zuverlässig ableitbar.</summary>
    [Description("Vollständig zurückgegeben")]
    Zurueck = 2,

    /// <summary>
    /// The display text says Abgeschlossen while the member is named Abgerechnet.
    /// </summary>
    [Description("Abgeschlossen")]
    Abgerechnet = 3,

    [Description("Entwurf")]
    Entwurf = 4
}
