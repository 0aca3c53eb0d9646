/*
 * Maintenance priorities with ascending values, so Kritisch (3) compares greater than Niedrig (0).
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum WartungPrioritaet
{
    [Description("Niedrig")]
    Niedrig = 0,

    [Description("Normal")]
    Normal = 1,

    [Description("Hoch")]
    Hoch = 2,

    [Description("Kritisch")]
    Kritisch = 3,
}
