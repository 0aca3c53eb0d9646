namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>Eine Jahresscheibe des AfA-Verlaufs: Betrag und Restbuchwert danach.</summary>
public sealed class AfaScheibe
{
    public int Wirtschaftsjahr { get; init; }

    /// <summary>
    /// Months in this fiscal year; a zero-month slice keeps the year-end date.
    /// </summary>
    public int Monate { get; init; }

    public decimal Betrag { get; init; }

    public decimal RestbuchwertDanach { get; init; }

    public AfaScheibenArt Art { get; init; }
}
