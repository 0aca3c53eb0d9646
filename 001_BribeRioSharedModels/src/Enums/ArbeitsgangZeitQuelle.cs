using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Woher eine erfasste Zeitgrenze eines Arbeitsgangs stammt.
/// Auto-Pause/Auto-Gehen sind eigene Quellen, nicht als Quelle "Scan" getarnt.
/// </summary>
public enum ArbeitsgangZeitQuelle
{
    /// <summary>
    /// Scan is zero, so a time boundary with no source set is treated as scanned.
    /// </summary>
    [Description("Scan")]
    Scan = 0,

    [Description("Auto-Pause")]
    AutoPause = 1,

    [Description("Auto-Gehen")]
    AutoGehen = 2,

    [Description("Manuell")]
    Manuell = 3,
}
