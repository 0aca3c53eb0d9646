/*
 * Accepts a scrap quantity only when it is positive, at most MaxMenge, and has no more than three
 * decimals.
 */
namespace BribeRio.Database.Maschinenverwaltung
{
    public static class AusschussBuchungRegeln
    {
        public const decimal MaxMenge = 999_999_999_999_999.999m;

        public static bool IstPersistierbar(decimal menge)
            => menge > 0 && menge <= MaxMenge && decimal.Round(menge, 3) == menge;
    }
}
