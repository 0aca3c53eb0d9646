using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Welche Zeit gemeint ist: Rüsten = Maschine wird vorbereitet (Personalzeit),
/// Bearbeiten = Maschine fertigt (Gerätezeit).
/// </summary>
public enum ArbeitsgangPhase
{
    /// <summary>
    /// Rüsten counts as staff time and Bearbeiten as machine time, so the two are recorded
    /// separately.
    /// </summary>
    [Description("Rüsten")]
    Ruesten = 0,

    [Description("Bearbeiten")]
    Bearbeiten = 1,
}
