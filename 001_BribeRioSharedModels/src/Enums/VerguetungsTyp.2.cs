using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Art einer Position im mitarbeiterbezogenen Vergütungsmodell
/// (BribeRio H). Der komplette Monatslohn ist die Summe aller Positionen.
/// </summary>
public enum VerguetungsTyp
{
    /// <summary>
    /// Per the summary, the monthly wage is the sum of all positions. Employer shares (4 and 5)
    /// count towards it as well.
    /// </summary>
    [Description("Bruttogehalt")]
    Bruttogehalt = 0,

    [Description("Stundenlohn")]
    Stundenlohn = 1,

    [Description("Bonus")]
    Bonus = 2,

    [Description("Provision")]
    Provision = 3,

    /// <summary>
    /// Employer shares are separate types so they can be totalled or left out on their own.
    /// </summary>
    [Description("Arbeitgeberanteil Sozialversicherung")]
    AGAnteilSozialversicherung = 4,

    [Description("Arbeitgeberanteil Sonstige")]
    AGAnteilSonstige = 5,

    [Description("Sonderzahlung")]
    Sonderzahlung = 6
}
