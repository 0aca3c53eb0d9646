/*
 * Rewrites every timestamp on fetched inventory headers and positions in place through
 * PostgrestZeit.AlsUtc. Each method returns the same objects it received, so a query result can be
 * wrapped directly. The list methods call the single-item methods for each entry and turn a null
 * list into a new empty list, so they never return null.
 */
using System.Collections.Generic;
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>Setzt alle Zeitangaben abgerufener Inventurköpfe und Inventurpositionen auf UTC.</summary>
public static class InventurZeitNormalisierung
{
    /// <summary>
    /// Changes the passed header itself, while null passes through unchanged as null.
    /// </summary>
    public static LagerplatzInventur? Kopf(LagerplatzInventur? kopf)
    {
        if (kopf is null) return null;
        kopf.GestartetAm = PostgrestZeit.AlsUtc(kopf.GestartetAm);
        kopf.AbgeschlossenAm = PostgrestZeit.AlsUtc(kopf.AbgeschlossenAm);
        kopf.GeprueftAm = PostgrestZeit.AlsUtc(kopf.GeprueftAm);
        kopf.ZurPruefungAm = PostgrestZeit.AlsUtc(kopf.ZurPruefungAm);
        kopf.AbschlussVersuchtAm = PostgrestZeit.AlsUtc(kopf.AbschlussVersuchtAm);
        return kopf;
    }

    public static List<LagerplatzInventur> Koepfe(List<LagerplatzInventur>? koepfe)
    {
        // A null argument becomes a fresh empty list, and that list is what gets returned.
        koepfe ??= [];
        foreach (var kopf in koepfe) Kopf(kopf);
        return koepfe;
    }

    public static InventurPosition? Position(InventurPosition? position)
    {
        if (position is null) return null;
        position.GezaehltAm = PostgrestZeit.AlsUtc(position.GezaehltAm);
        position.ErsteGezaehltAm = PostgrestZeit.AlsUtc(position.ErsteGezaehltAm);
        position.KorrigiertAm = PostgrestZeit.AlsUtc(position.KorrigiertAm);
        position.MobileQuellzeitUtc = PostgrestZeit.AlsUtc(position.MobileQuellzeitUtc);
        return position;
    }

    public static List<InventurPosition> Positionen(List<InventurPosition>? positionen)
    {
        positionen ??= [];
        foreach (var position in positionen) Position(position);
        return positionen;
    }
}
