/*
 * Outcome of a batch stock booking. Erfolgreich at 0 is the default, so an unset status reads as
 * success.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Status einer Batch-Lagerbuchung
/// </summary>
public enum BatchBuchungStatus
{
    [Description("Erfolgreich")]
    Erfolgreich = 0,

    [Description("Fehler")]
    Fehler = 1,

    [Description("Teilweise erfolgreich")]
    TeilweiseErfolgreich = 2
}
