using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Bezeichnet die wirtschaftliche Richtung einer Korrektur.
/// </summary>
public enum KorrekturRichtung
{
    /// <summary>
    /// Zero is the default of an unassigned field, so a fresh object reads as not set rather than
    /// as a real direction.
    /// </summary>
    [Description("Nicht gesetzt")]
    NichtGesetzt = 0,

    [Description("Neutral")]
    Neutral = 1,

    [Description("Mindernd")]
    Mindernd = 2,

    [Description("Erhöhend")]
    Erhoehend = 3,

    [Description("Steuerneutral")]
    SteuerNeutral = 4,

    /// <summary>Wert, der beim Lesen alter Dokumente ohne RichtungA3 verwendet wird.</summary>
    [Description("Unbekannt (Altbestand)")]
    LegacyUnbekannt = 99
}
