/*
 * Turns stock records into one display string of distinct storage locations, joined by commas.
 * Each location is its grid name, optionally followed by shelf/place/row, and a dash stands for no
 * usable location.
 */
using BribeRio.SharedModels.Models;

namespace BribeRio.SharedModels.Lager;

/// <summary>Baut aus Beständen die Lagerort-Anzeige (Lagerort und Regal/Platz/Zeile).</summary>
public static class LagerortAnzeige
{
    public const string Leer = "—";

    public static string Baue(IEnumerable<Lagerbestand>? bestaende)
    {
        if (bestaende is null)
        {
            return Leer;
        }

        var orte = new List<string>();
        foreach (var bestand in bestaende)
        {
            // Records without a location object, or with a blank grid name, contribute nothing.
            if (bestand?.Lagerort is null)
            {
                continue;
            }

            var name = bestand.LagerortGridName;
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            var platz = bestand.LagerortGridRegalPlatzZeile;
            var anzeige = string.IsNullOrWhiteSpace(platz) ? name : name + " / " + platz;

            // Exact duplicate texts are dropped while first-seen order is kept.
            if (!orte.Contains(anzeige))
            {
                orte.Add(anzeige);
            }
        }

        return orte.Count == 0 ? Leer : string.Join(", ", orte);
    }
}
