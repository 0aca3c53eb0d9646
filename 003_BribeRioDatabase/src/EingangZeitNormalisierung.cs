/*
 * Rewrites the three timestamp fields of one expected delivery, or of each item in a list, through
 * PostgrestZeit.AlsUtc. It changes the objects in place and returns the same instance it was
 * given.
 */
using BribeRio.SharedModels.Eingang;

namespace BribeRio.Database
{
    public static class EingangZeitNormalisierung
    {
        public static Eingangserwartung? Normalisiere(Eingangserwartung? erwartung)
        {
            // A null input is returned as is, so callers can pass along a result that may be
            // absent.
            if (erwartung == null)
            {
                return erwartung;
            }

            erwartung.VersandtAmUtc = PostgrestZeit.AlsUtc(erwartung.VersandtAmUtc);
            erwartung.VoraussichtlicherEingangAmUtc = PostgrestZeit.AlsUtc(erwartung.VoraussichtlicherEingangAmUtc);
            erwartung.GueltigBisAmUtc = PostgrestZeit.AlsUtc(erwartung.GueltigBisAmUtc);
            return erwartung;
        }

        public static IReadOnlyList<Eingangserwartung>? Normalisiere(IReadOnlyList<Eingangserwartung>? erwartungen)
        {
            if (erwartungen == null)
            {
                return erwartungen;
            }

            // Each element goes through the single-item overload, which passes null elements
            // unchanged. The list itself is returned as the same instance.
            foreach (Eingangserwartung erwartung in erwartungen)
            {
                Normalisiere(erwartung);
            }

            return erwartungen;
        }
    }
}
