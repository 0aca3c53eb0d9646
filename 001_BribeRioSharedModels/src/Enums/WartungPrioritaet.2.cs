/*
 * Maintenance priority from Niedrig = 0 to Kritisch = 3, so a higher number means a higher rank.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Priorität einer Wartung
/// </summary>
public enum WartungPrioritaet
{
    [Description("Niedrig")]
    Niedrig = 0,

    [Description("Normal")]
    Normal = 1,

    [Description("Hoch")]
    Hoch = 2,

    [Description("Kritisch")]
    Kritisch = 3
}
