/*
 * Accepts quantities above zero, up to MaxMenge, with at most three decimal places.
 */
namespace BribeRio.Database.Maschinenverwaltung;

public static class AusschussBuchungRegeln
{
    public const decimal MaxMenge = 999999999999999.999m;

    public static bool IstPersistierbar(decimal menge) =>
        menge > 0m && menge <= MaxMenge && decimal.Round(menge, 3) == menge;
}
