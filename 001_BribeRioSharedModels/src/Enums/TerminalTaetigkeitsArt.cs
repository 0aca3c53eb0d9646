/*
 * Holds a single member, UngeplanteArbeit, which as 0 is also the default.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum TerminalTaetigkeitsArt
{
    [Description("Ungeplante Arbeit")]
    UngeplanteArbeit = 0,
}
