/*
 * Maintenance interval kinds with values 0 to 7; the labels of AlleXTage, NachBetriebsstunden and
 * NachZyklen imply a count that this enum does not hold, and Manuell is 7.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum WartungIntervall
{
    [Description("Täglich")]
    Taeglich = 0,

    [Description("Wöchentlich")]
    Woechentlich = 1,

    [Description("Alle X Tage")]
    AlleXTage = 2,

    [Description("Monatlich")]
    Monatlich = 3,

    [Description("Jährlich")]
    Jaehrlich = 4,

    [Description("Nach Betriebsstunden")]
    NachBetriebsstunden = 5,

    [Description("Nach Zyklen")]
    NachZyklen = 6,

    [Description("Manuell")]
    Manuell = 7,
}
