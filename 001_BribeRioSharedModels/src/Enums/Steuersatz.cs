/*
 * Each value equals its percentage, e.g. NeunzehnProzent is 19; the declaration order is not
 * numeric, since 16 and 5 come last.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum Steuersatz
{
    [Description("0 %")]
    NullProzent    = 0,
    [Description("7 %")]
    SiebenProzent  = 7,
    [Description("19 %")]
    NeunzehnProzent = 19,
    [Description("16 % (2020/2021)")]
    SechszehnProzent = 16,
    [Description("5 % (2020/2021)")]
    FuenfProzent   = 5,
}
