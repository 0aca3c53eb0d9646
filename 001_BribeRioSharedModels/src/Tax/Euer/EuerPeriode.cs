using System;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Wirtschaftsjahr und Monat eines Stichtags, dazu ein optionaler Grund, wenn das
/// Wirtschaftsjahr abweichend gesetzt wurde.
/// </summary>
public readonly struct EuerPeriode
{
    public int Wirtschaftsjahr { get; }
    public int Monat { get; }
    private readonly string _abweichungsgrund;
    /// <summary>
    /// A default-constructed struct has a null field; this getter still returns an empty string.
    /// </summary>
    public string Abweichungsgrund => _abweichungsgrund ?? string.Empty;

    private EuerPeriode(int wirtschaftsjahr, int monat, string abweichungsgrund)
    {
        Wirtschaftsjahr = wirtschaftsjahr;
        Monat = monat;
        _abweichungsgrund = abweichungsgrund;
    }

    /// <summary>
    /// Bildet die Periode aus dem Stichtag. Liegt der Monat vor dem Beginnmonat des
    /// Wirtschaftsjahres, gehört er zum Vorjahr; ein ungültiger Beginnmonat gilt als Januar.
    /// </summary>
    public static EuerPeriode AusStichtag(DateTime stichtag, int wirtschaftsjahrBeginnMonat)
    {
        // An out-of-range start month is treated as January, e.g. 0 or 13 gives a calendar fiscal
        // year.
        var beginn = wirtschaftsjahrBeginnMonat is < 1 or > 12 ? 1 : wirtschaftsjahrBeginnMonat;
        // Example: start month 7 and a cutoff in March 2025 gives fiscal year 2024 and month 3; in
        // July 2025 it gives 2025.
        var jahr = stichtag.Month >= beginn ? stichtag.Year : stichtag.Year - 1;
        return new EuerPeriode(jahr, stichtag.Month, string.Empty);
    }

    /// <summary>Derselbe Monat in einem anderen Wirtschaftsjahr, mit Kennung und Grund.</summary>
    public EuerPeriode MitWirtschaftsjahr(int wirtschaftsjahr, string grund)
        => new(wirtschaftsjahr, Monat, grund);

    public override string ToString() => $"{Wirtschaftsjahr}-{Monat:00}";
}
