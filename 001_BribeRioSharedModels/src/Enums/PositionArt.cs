using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Bezeichnet die Art einer Rechnungsposition.
/// Wird persistent in <c>kul_position_art_int</c> gespeichert.
/// </summary>
public enum PositionArt
{
    /// <summary>
    /// Standard is 0, so a position without a set type is a normal one; the value is stored by
    /// number.
    /// </summary>
    [Description("Standard")]
    Standard = 0,

    [Description("Spesen")]
    Spesen = 1,

    [Description("Arbeit")]
    Arbeit = 2,

    [Description("Versand")]
    Versand = 3
}
