using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Priorität eines Reparaturauftrags
/// </summary>
public enum ReparaturPrioritaet
{
    /// <summary>Niedrig</summary>
    [Description("Niedrig")]
    Niedrig = 0,

    /// <summary>Normal</summary>
    [Description("Normal")]
    Normal = 1,

    /// <summary>Hoch</summary>
    [Description("Hoch")]
    Hoch = 2,

    /// <summary>Kritisch</summary>
    [Description("Kritisch")]
    Kritisch = 3
}
