/*
 * Employee status with explicit values; InProbezeit is 3, listed after Gekuendigt rather than
 * between Aktiv and Inaktiv.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum MitarbeiterStatus
{
    [Description("Aktiv")]       Aktiv        = 0,
    [Description("Inaktiv")]     Inaktiv      = 1,
    [Description("Gekündigt")]   Gekuendigt    = 2,
    [Description("In Probezeit")] InProbezeit  = 3,
}
