using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Art einer Zeitbuchung (Kommen bzw. Gehen), mit der ein MA-Aufenthalt im Büro
/// begonnen oder beendet wird.
/// </summary>
public enum ZeitbuchungTyp
{
    /// <summary>
    /// Kommen = 0 and Gehen = 1 are fixed. An unset value reads as Kommen.
    /// </summary>
    [Description("Kommen")]
    Kommen = 0,

    [Description("Gehen")]
    Gehen = 1
}
