/*
 * VAT rates whose numeric value equals the percentage, e.g. (int)Steuersatz.NeunzehnProzent is 19.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Umsatzsteuersatz in Prozent
/// </summary>
public enum Steuersatz
{
    [Description("0 %")]
    NullProzent = 0,

    [Description("7 %")]
    SiebenProzent = 7,

    [Description("19 %")]
    NeunzehnProzent = 19,

    /// <summary>
    /// Declared after 19, so declaration order is not ascending.
    /// </summary>
    [Description("16 % (2020/2021)")]
    SechszehnProzent = 16,

    [Description("5 % (2020/2021)")]
    FuenfProzent = 5
}
