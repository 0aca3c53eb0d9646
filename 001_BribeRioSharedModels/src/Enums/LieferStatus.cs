using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Bezeichnet den Warenversandstatus eines Kundenauftrags.
/// Wird persistent in <c>kun_ist_abgeschlossen_int</c> gespeichert.
/// </summary>
public enum LieferStatus
{
    /// <summary>
    /// This value and RechnungStatus share the same persisted column name per the summaries, so the
    /// number alone does not say which meaning applies.
    /// </summary>
    [Description("Nicht versendet")]
    NichtVersendet = 0,

    [Description("Teilversendet")]
    Teilversendet = 1,

    /// <summary>
    /// The member name holds a non-ASCII letter, so any code or storage that reads names instead of
    /// numbers must handle it.
    /// </summary>
    [Description("Vollständig versendet")]
    VollständigVersendet = 2
}
