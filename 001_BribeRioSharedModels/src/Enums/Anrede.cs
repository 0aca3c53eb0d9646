/*
 * Salutation choices with German labels. Keine at 0 is the default, so an unset value means no
 * salutation, and HerrFrau shows as "Herr und Frau".
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Anrede/Geschlecht
/// </summary>
public enum Anrede
{
    [Description("Keine")]
    Keine = 0,

    [Description("Herr")]
    Herr = 1,

    [Description("Frau")]
    Frau = 2,

    [Description("Firma")]
    Firma = 3,

    [Description("Herr und Frau")]
    HerrFrau = 4,

    [Description("Familie")]
    Familie = 5,

    [Description("Verein")]
    Verein = 6
}
