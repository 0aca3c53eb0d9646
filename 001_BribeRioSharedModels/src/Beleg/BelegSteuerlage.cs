using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.SharedModels.Beleg;

/// <summary>
/// Zentrale Regeln für Steuersätze und Steuerlagen aus den Positionen in
/// <see cref="BelegModel.EntryLines"/>.
/// </summary>
public static class BelegSteuerlage
{
    /// <summary>Sätze, die als Zeilensatz zulässig sind.</summary>
    public static readonly IReadOnlyList<decimal> GueltigeSaetze = Array.AsReadOnly(new[] { 0m, 5m, 7m, 16m, 19m });

    /// <summary>
    /// Decimal equality ignores scale, so 19.0m counts as 19m; 19.5m is not allowed.
    /// </summary>
    public static bool IstGueltigerSatz(decimal satz) => GueltigeSaetze.Contains(satz);

    /// <summary>
    /// Alle tatsächlich belegten Zeilensätze des Belegs, absteigend. Nullwertzeilen
    /// tragen keine Steuerlage und gelten nicht.
    /// </summary>
    public static IReadOnlyList<decimal> Saetze(BelegModel beleg) => beleg?.EntryLines == null
        ? Array.Empty<decimal>()
        : beleg.EntryLines
            .Where(zeile => zeile != null && zeile.Netto != 0m)
            .Select(zeile => zeile.UstProzent)
            .Distinct()
            .OrderByDescending(satz => satz)
            .ToList();

    /// <summary>
    /// Gemischte Steuerlage aus den Positionen: nur bei zwei oder mehr belegten
    /// zulässigen Zeilensätzen UND konsistentem Betragsabgleich.
    /// </summary>
    public static bool IstGemischtAusPositionen(BelegModel? beleg)
    {
        // Fewer than two lines can never be mixed, so this exits before the reconciliation.
        if (beleg?.EntryLines == null || beleg.EntryLines.Count < 2) return false;

        var saetze = Saetze(beleg);
        // One used rate outside the allowed set rules out a mixed tax position.
        if (saetze.Count < 2 || saetze.Any(satz => !IstGueltigerSatz(satz))) return false;

        // The reconciler gets a tolerance of 0.01, and only Konsistent counts as mixed.
        return BelegBetragReconciler.Pruefe(beleg, 0.01m).Status == BelegBetragAbgleichStatus.Konsistent;
    }
}
