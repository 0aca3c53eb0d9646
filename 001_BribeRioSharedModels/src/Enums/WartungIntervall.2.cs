/*
 * Recurrence rules for scheduled maintenance, explicitly numbered 0–7 with German labels.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Intervall für wiederkehrende Wartungen
/// </summary>
public enum WartungIntervall
{
    [Description("Täglich")]
    Taeglich = 0,

    [Description("Wöchentlich")]
    Woechentlich = 1,

    /// <summary>
    /// The X day count is not held in this enum.
    /// </summary>
    [Description("Alle X Tage")]
    AlleXTage = 2,

    [Description("Monatlich")]
    Monatlich = 3,

    [Description("Jährlich")]
    Jaehrlich = 4,

    /// <summary>
    /// Usage-based rather than calendar-based, like NachZyklen below.
    /// </summary>
    [Description("Nach Betriebsstunden")]
    NachBetriebsstunden = 5,

    [Description("Nach Zyklen")]
    NachZyklen = 6,

    [Description("Manuell")]
    Manuell = 7
}
