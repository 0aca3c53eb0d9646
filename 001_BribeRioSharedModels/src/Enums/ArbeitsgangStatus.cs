using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Zustaende eines Arbeitsgangs an einer Station. Nur anhaengen, nie umsortieren.
/// </summary>
public enum ArbeitsgangStatus
{
    /// <summary>
    /// Unterbrochen lies between Laeuft and Fertig, so a value of 2 or less does not mean "not
    /// finished".
    /// </summary>
    [Description("Offen")]
    Offen = 0,

    [Description("Läuft")]
    Laeuft = 1,

    [Description("Unterbrochen")]
    Unterbrochen = 2,

    [Description("Fertig")]
    Fertig = 3,
}
