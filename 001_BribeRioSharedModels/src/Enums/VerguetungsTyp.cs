/*
 * Pay components with explicit values 0 to 6; AGAnteilSozialversicherung and AGAnteilSonstige are
 * employer shares according to their labels, while the others are paid amounts.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum VerguetungsTyp
{
    [Description("Bruttogehalt")]
    Bruttogehalt = 0,
    [Description("Stundenlohn")]
    Stundenlohn = 1,
    [Description("Bonus")]
    Bonus = 2,
    [Description("Provision")]
    Provision = 3,
    [Description("Arbeitgeberanteil Sozialversicherung")]
    AGAnteilSozialversicherung = 4,
    [Description("Arbeitgeberanteil Sonstige")]
    AGAnteilSonstige = 5,
    [Description("Sonderzahlung")]
    Sonderzahlung = 6,
}
