/*
 * Break types with explicit values 0 to 3 and German display texts; Sonstige covers the remaining
 * kinds.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum Pausenart
{
    [Description("Mittagspause")] Mittagspause = 0,
    [Description("Raucherpause")] Raucherpause = 1,
    [Description("Kaffeepause")]  Kaffeepause  = 2,
    [Description("Sonstige")]     Sonstige     = 3
}
