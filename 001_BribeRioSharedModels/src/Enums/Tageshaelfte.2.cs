using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Anteil eines Kalendereintrags am Tag. Nicht-ganztägige Positionen zeitlich zu
/// modellieren, ist eine bewusste Ausnahme des Moduls Kalender.
/// </summary>
public enum Tageshaelfte
{
    /// <summary>
    /// Ganztags is 0, so an unset value means the whole day.
    /// </summary>
    [Description("Ganzer Tag")]
    Ganztags,

    [Description("Vormittag")]
    Vormittag,

    [Description("Nachmittag")]
    Nachmittag
}
