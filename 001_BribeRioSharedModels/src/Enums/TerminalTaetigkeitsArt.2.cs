using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Art einer erfassten Terminal-Tätigkeit (AP15): Neue Reparatur, Montage, Demontage,
/// Service oder Sonstiges — auch unabhängig vom Buchungsstand (kann geplant, gestartet,
/// aktiv, pausiert oder beendet beginnen) — oder "Ungeplante Arbeit" (früher
/// "Kundendienst") als eigene Art.
/// </summary>
public enum TerminalTaetigkeitsArt
{
    /// <summary>
    /// This is the only member, with value 0. Any default value is UngeplanteArbeit.
    /// </summary>
    [Description("Ungeplante Arbeit")]
    UngeplanteArbeit
}
