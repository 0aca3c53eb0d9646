/*
 * Rewrites the three timestamp properties of an Eingangserwartung in place through
 * PostgrestZeit.AlsUtc, and the list overload runs the single-item overload on each element and
 * returns the same list.
 */
using BribeRio.SharedModels.Eingang;

namespace BribeRio.Database;

/// <summary>
/// Normalisiert timestamp-Spalten aus postgrest-csharp und Postgres-JSON auf UTC.
/// </summary>
public static class EingangZeitNormalisierung
{
    public static Eingangserwartung? Normalisiere(Eingangserwartung? erwartung)
    {
        if (erwartung is null)
        {
            // Null comes back as null and nothing is touched.
            return erwartung;
        }

        // The instance is changed in place, so the return value is the caller's own object rather
        // than a copy.
        erwartung.VersandtAmUtc = PostgrestZeit.AlsUtc(erwartung.VersandtAmUtc);
        erwartung.VoraussichtlicherEingangAmUtc = PostgrestZeit.AlsUtc(erwartung.VoraussichtlicherEingangAmUtc);
        erwartung.GueltigBisAmUtc = PostgrestZeit.AlsUtc(erwartung.GueltigBisAmUtc);

        return erwartung;
    }

    public static IReadOnlyList<Eingangserwartung>? Normalisiere(IReadOnlyList<Eingangserwartung>? erwartungen)
    {
        if (erwartungen is null)
        {
            return erwartungen;
        }

        foreach (Eingangserwartung erwartung in erwartungen)
        {
            Normalisiere(erwartung);
        }

        return erwartungen;
    }
}
