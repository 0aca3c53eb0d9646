/*
 * Wraps a statistics effect value together with a reason text; the classification counts as
 * revenue-relevant whenever the effect differs from Keine, and Vorzeichen is simply the effect's
 * integer value.
 */
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Statistik;

/// <summary>Klassifikation eines Belegs für die Statistik.</summary>
public sealed class StatistikKlassifikation
{
    public StatistikUmsatzWirkung Wirkung { get; init; }
    public bool IstUmsatzrelevant => Wirkung != StatistikUmsatzWirkung.Keine;

    /// <summary>+1, 0, -1 — multiplikativ auf Mengen/Beträge.</summary>
    public int Vorzeichen => (int)Wirkung;

    public string Begruendung { get; init; } = "";

    internal static StatistikKlassifikation Of(StatistikUmsatzWirkung w, string grund)
        => new() { Wirkung = w, Begruendung = grund };
}
