/*
 * Complaint priority rising from Niedrig 0 to Kritisch 3, with German display texts.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum ReklamationPrioritaet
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
