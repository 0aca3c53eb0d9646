using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// SEPA-Basislastschrift (B2C): gegen Privatkunden. SEPA-Firmenlastschrift (B2B):
/// gegen Unternehmen. Einem Debitor kann nur eine der beiden Varianten gelten.
/// </summary>
public enum SepaLastSchriftverfahren
{
    [Description("Basislastschrift")]
    Basislastschrift,

    [Description("Firmenlastschrift")]
    Firmenlastschrift,

    /// <summary>
    /// KeinMandat is 2, not 0. An unset or default field therefore reads as Basislastschrift, not
    /// as "no mandate".
    /// </summary>
    [Description("noch kein Mandat erteilt")]
    KeinMandat
}
