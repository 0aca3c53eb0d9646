/*
 * Defines how a case is settled, with German display text.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums
{
    /// <summary>
    /// Values step by 10 and Sonstiges is 90, which leaves gaps for new kinds. Keiner is 0, so the
    /// default means no settlement.
    /// </summary>
    public enum FallAusgleichArt
    {
        [Description("kein Ausgleich")]
        Keiner = 0,

        [Description("Gutschrift")]
        Gutschrift = 10,

        [Description("Ersatzlieferung")]
        Ersatzlieferung = 20,

        [Description("Preisnachlass")]
        Preisnachlass = 30,

        [Description("Reparatur")]
        Reparatur = 40,

        [Description("Sonstiges")]
        Sonstiges = 90
    }
}
