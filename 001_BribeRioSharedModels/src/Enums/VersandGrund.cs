/*
 * Shipping reasons with English member names and German labels, e.g. Gift displays as „Geschenk“;
 * Sale is 0.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum VersandGrund
{
    [Description("Verkauf")]    Sale      = 0,
    [Description("Geschenk")]   Gift      = 1,
    [Description("Retoure")]    Return    = 2,
    [Description("Reparatur")]  Repair    = 3,
    [Description("Muster")]     Sample    = 4,
}
