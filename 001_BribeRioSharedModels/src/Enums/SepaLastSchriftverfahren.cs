/*
 * The explicit values keep Basislastschrift at 0, so an unset value reads as Basislastschrift.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>SEPA-Lastschriftverfahren.</summary>
public enum SepaLastSchriftverfahren
{
    [Description("Basislastschrift")]
    Basislastschrift = 0,
    [Description("Firmenlastschrift")]
    Firmenlastschrift = 1,
    /// <summary>
    /// KeinMandat records that no mandate exists yet, so neither scheme applies.
    /// </summary>
    [Description("noch kein Mandat erteilt")]
    KeinMandat = 2,
}
