/*
 * Pay intervals with explicit values 0 to 3; ProStunde is the hourly case, shown as „Pro Stunde“.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum VerguetungsIntervall
{
    [Description("Monatlich")]
    Monatlich = 0,
    [Description("Jährlich")]
    Jaehrlich = 1,
    [Description("Einmalig")]
    Einmalig = 2,
    [Description("Pro Stunde")]
    ProStunde = 3,
}
