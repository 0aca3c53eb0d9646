/*
 * Converts document quantities to whole stock units, rounding halves away from zero (2.5 → 3), and
 * detects fractional quantities.
 */
namespace BribeRio.SharedModels.Lager;

public static class LagerMengenRegel
{
    public static int ZuLagerMenge(decimal belegMenge) =>
        (int)Math.Round(belegMenge, MidpointRounding.AwayFromZero);

    public static bool HatBruchteil(decimal menge) =>
        menge != decimal.Truncate(menge);
}
