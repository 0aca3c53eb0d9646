/*
 * Maps acquisition dates to a fixed depreciation factor and cap. Fuer finds the window for a date,
 * and HoechstsatzProzent turns that window into a maximal annual rate for a useful life in months.
 */
namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Ein regulatorischer Anschaffungszeitraum mit Höchstfaktor und Höchstsatz (Deckel).
/// </summary>
public sealed record DegressionsfensterEintrag(DateTime Von, DateTime Bis, decimal Faktor, decimal DeckelProzent);

/// <summary>Zentrale, unveränderliche Degressionsstaffel.</summary>
public static class Degressionsfenster
{
    /// <summary>
    /// Dates between or outside these windows have no entry, so Fuer returns null for them.
    /// </summary>
    private static readonly IReadOnlyList<DegressionsfensterEintrag> Fenster = new List<DegressionsfensterEintrag>
    {
        new(new DateTime(2020, 1, 1), new DateTime(2022, 12, 31), 2.5m, 25m),
        new(new DateTime(2024, 4, 1), new DateTime(2024, 12, 31), 2m, 20m),
        new(new DateTime(2025, 7, 1), new DateTime(2027, 12, 31), 3m, 30m),
    }.AsReadOnly();

    public static IReadOnlyList<DegressionsfensterEintrag> Alle => Fenster;

    public static (decimal Faktor, decimal DeckelProzent)? Fuer(DateTime anschaffung)
    {
        // The time of day is ignored and both window bounds are inclusive.
        var tag = anschaffung.Date;
        var eintrag = Fenster.FirstOrDefault(f => f.Von <= tag && tag <= f.Bis);
        return eintrag is null ? null : (eintrag.Faktor, eintrag.DeckelProzent);
    }

    public static decimal? HoechstsatzProzent(DateTime anschaffung, int nutzungsdauerMonate)
    {
        var daten = Fuer(anschaffung);
        return daten is null ? null : HoechstsatzProzent(daten.Value.Faktor, daten.Value.DeckelProzent, nutzungsdauerMonate);
    }

    /// <summary>
    /// The rate is factor × 1200 / months, capped and truncated to four decimals. For example, 2.5
    /// over 156 months gives 19.2307; 3 over 120 months gives 30, the cap.
    /// </summary>
    public static decimal? HoechstsatzProzent(decimal faktor, decimal deckelProzent, int nutzungsdauerMonate)
        => nutzungsdauerMonate <= 0 || faktor <= 0m || deckelProzent <= 0m
            ? null
            : Math.Round(Math.Min(faktor * 1200m / nutzungsdauerMonate, deckelProzent), 4, MidpointRounding.ToZero);
}
