using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Wie häufig ein Vergütungsanteil gezahlt wird.
/// </summary>
public enum VerguetungsIntervall
{
    [Description("Monatlich")]
    Monatlich = 0,

    [Description("Jährlich")]
    Jaehrlich = 1,

    [Description("Einmalig")]
    Einmalig = 2,

    /// <summary>
    /// ProStunde does not describe a fixed period. The amount only becomes a total once it is
    /// multiplied by hours worked.
    /// </summary>
    [Description("Pro Stunde")]
    ProStunde = 3
}
