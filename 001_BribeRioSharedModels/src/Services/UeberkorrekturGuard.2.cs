/*
 * Checks whether a new correction would push total corrections above the original amount, allowing
 * half a cent of tolerance. It also sums corrections while ignoring negative parts.
 */
namespace BribeRio.SharedModels.Services;

public static class UeberkorrekturGuard
{
    public static readonly decimal Tolerance = 0.005m;

    public static bool WuerdeUeberkorrigieren(
        decimal ursprungsbetrag,
        decimal summeBestehenderKorrekturen,
        decimal aktuelleKorrektur)
    {
        // A zero or negative original amount is never treated as overcorrected.
        if (ursprungsbetrag <= 0)
            return false;

        // With 100 original and 60 existing, a new correction of 40.005 totals 100.005, which is
        // not above 100.005, so the result is false; 40.01 gives true.
        return summeBestehenderKorrekturen + aktuelleKorrektur > ursprungsbetrag + Tolerance;
    }

    public static decimal NeueKorrekturSumme(
        decimal summeBestehenderKorrekturen,
        decimal aktuelleKorrektur)
    {
        // Negative inputs count as zero, so -5 and 10 give 10.
        return Math.Max(0, summeBestehenderKorrekturen) + Math.Max(0, aktuelleKorrektur);
    }
}
