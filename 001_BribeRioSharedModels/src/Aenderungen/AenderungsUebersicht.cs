/*
 * Summarizes a list of changes per person and per area. Personen groups entries by the person key
 * from AenderungsPersonen.Schluessel with ordinal comparison and reads each group newest first.
 * Bereiche counts entries per area and lists only the areas that occur, in the order
 * Enum.GetValues returns them.
 */
using System.Linq;

namespace BribeRio.SharedModels.Aenderungen;

/// <summary>
/// Eine Person hinter den Änderungen der Liste, mit Anzahl und letztem Zeitpunkt.
/// </summary>
public sealed record AenderungsPerson(
    string Schluessel,
    string Name,
    AenderungsUrheber Urheber,
    Guid? BenutzerId,
    int Anzahl,
    DateTime ZuletztUtc);

public static class AenderungsUebersicht
{
    /// <summary>Menschen zuerst, dann KI und Automatik.</summary>
    public static IReadOnlyList<AenderungsPerson> Personen(IEnumerable<Aenderung> liste)
    {
        return liste
            .Where(a => a is not null)
            .GroupBy(AenderungsPersonen.Schluessel, StringComparer.Ordinal)
            .Select(g =>
            {
                // Sorting newest first makes alle[0] supply the latest author kind and time, and
                // the name and BenutzerId come from the newest entry that has one.
                var alle = g.OrderByDescending(a => a.ZeitpunktUtc).ToList();
                // Der jüngste nicht leere Name gilt.
                var name = alle.Select(a => a.Wer).FirstOrDefault(w => !string.IsNullOrWhiteSpace(w)) ?? "";
                return new AenderungsPerson(
                    Schluessel:  g.Key,
                    Name:        name.Trim(),
                    Urheber:     alle[0].Urheber,
                    BenutzerId:  alle.Select(a => a.BenutzerId).FirstOrDefault(id => id.HasValue),
                    Anzahl:      g.Count(),
                    ZuletztUtc:  alle[0].ZeitpunktUtc);
            })
            .OrderBy(p => Rang(p.Urheber))
            .ThenByDescending(p => p.Anzahl)
            .ThenByDescending(p => p.ZuletztUtc)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public static IReadOnlyList<KeyValuePair<AenderungsBereich, int>> Bereiche(IEnumerable<Aenderung> liste)
    {
        var zaehler = liste
            .Where(a => a is not null)
            .GroupBy(a => a.Bereich)
            .ToDictionary(g => g.Key, g => g.Count());

        // Counts for values that are not defined in the enum are left out, because GetValues only
        // yields defined members.
        return Enum.GetValues<AenderungsBereich>()
            .Where(zaehler.ContainsKey)
            .Select(b => new KeyValuePair<AenderungsBereich, int>(b, zaehler[b]))
            .ToList();
    }

    /// <summary>
    /// Any author kind that is not listed ranks 3 and sorts last.
    /// </summary>
    private static int Rang(AenderungsUrheber urheber) => urheber switch
    {
        AenderungsUrheber.Person     => 0,
        AenderungsUrheber.Ki         => 1,
        AenderungsUrheber.Automatik  => 2,
        _                            => 3,
    };
}
