using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels;

/// <summary>
/// Offene Menge = Summe (Menge − GelieferteMenge, mindestens 0) über Positionen
/// mit Status ungleich 0, 4 und 5.
/// </summary>
public static class EinkaufOffeneMengeCalculator
{
    public static decimal Compute(IReadOnlyCollection<ProduktEinkaufZeile>? zeilen)
    {
        if (zeilen == null || zeilen.Count == 0)
        {
            return 0m;
        }

        return zeilen
            .Where(z => z is not null && z.Status is not 0 and not 5 and not 4)
            .Sum(z => Math.Max(0m, z.Menge - z.GelieferteMenge));
    }
}
