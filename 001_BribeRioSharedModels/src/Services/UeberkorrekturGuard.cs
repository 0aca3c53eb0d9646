namespace BribeRio.SharedModels.Services;

/// <summary>
/// Prueft, ob eine neue Rechnungskorrektur die Gesamtsumme der bereits bestehenden Korrekturen
/// &uuml;ber den Urspungsbetrag hinaus erhoeht. Dient als Verteidigungsschicht: niemals
/// mehr rueckgaengig machen, als urspruenglich gezahlt wurde.
/// </summary>
public static class UeberkorrekturGuard
{
    /// <summary>Toleranz fuer Rundungsdifferenzen.</summary>
    public static readonly decimal Tolerance = 0.005m;

    /// <summary>
    /// Gibt true zurueck, wenn die neue Korrekturgesamtsumme groesser als der
    /// Urspungsbetrag (plus Toleranz) wird; bei Urspungsbetrag kleiner oder gleich 0 immer false.
    /// </summary>
    public static bool WuerdeUeberkorrigieren(decimal ursprungsbetrag, decimal summeBestehenderKorrekturen, decimal aktuelleKorrektur)
    {
        // A non-positive original amount never blocks a correction.
        if (ursprungsbetrag <= 0)
            return false;

        // Example: original 100.00, existing 60.00, new 40.004 gives 100.004, which is allowed;
        // 40.01 gives 100.01, which is blocked. Inputs are not clamped here.
        return summeBestehenderKorrekturen + aktuelleKorrektur > ursprungsbetrag + Tolerance;
    }

    /// <summary>Neue Gesamtsumme der Korrekturen (nur positive Inputs, defensiv).</summary>
    public static decimal NeueKorrekturSumme(decimal summeBestehenderKorrekturen, decimal aktuelleKorrektur)
    {
        // Negative inputs count as zero: (-5, 10) gives 10.
        return Math.Max(0m, summeBestehenderKorrekturen) + Math.Max(0m, aktuelleKorrektur);
    }
}
