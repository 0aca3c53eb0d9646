/*
 * Builds the display order of the product list as parent and child rows. A child is found by
 * matching its VaterProduktId against a parent's ProduktID. All products are grouped once into a
 * lookup by parent ID. MitKindern keeps the given rows in their order and appends the children of
 * every loaded parent row behind them. BaueAnzeigeListe places sorted children directly under each
 * expanded parent of a page.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels;

/// <summary>
/// Hierarchie der Produktliste (Vater → Kind) ohne und mit aufgeklappten Vätern.
/// </summary>
public static class ProduktBaumHelper
{
    /// <summary>
    /// Ordinal ignore-case comparison, so "A10" sorts before "a9" and case never changes the order;
    /// ties on ArtikelNr fall back to Bezeichnung.
    /// </summary>
    private static IOrderedEnumerable<Produkt> Sortiere(IEnumerable<Produkt> kinder)
        => kinder
            .OrderBy(k => k.ArtikelNr, StringComparer.OrdinalIgnoreCase)
            .ThenBy(k => k.Bezeichnung, StringComparer.OrdinalIgnoreCase);

    /// <summary>Sortierte Kind-Zeilen eines Vaters (Detail-Karte).</summary>
    public static List<Produkt> KinderVon(IEnumerable<Produkt>? alleProdukte, int vaterId)
    {
        if (alleProdukte == null)
            return [];
        // A null VaterProduktId counts as 0, so vaterId 0 returns every product that has no
        // parent.
        return Sortiere(alleProdukte.Where(p => p != null && (p.VaterProduktId ?? 0) == vaterId)).ToList();
    }

    /// <summary>
    /// Kinder jeder geladenen Vater-Zeile nachladen — vom Server vorsortierte Liste
    /// (oben wegen letzter Belegung / Bestellmenge) nicht neu ordnen.
    /// Bei <see cref="Produkt.IstKindArtikel"/> nur die Zeile selbst (suchgefilterte Kind-Treffer).
    /// </summary>
    public static List<Produkt> MitKindern(
        IEnumerable<Produkt> zeilen,
        IEnumerable<Produkt>? alleProdukte)
    {
        var result = new List<Produkt>();
        if (zeilen == null)
            return result;

        // Duplicates are rejected by reference and, for rows with an ID, also by ProduktID, so two
        // different objects for the same product appear once and the first occurrence wins.
        var gesehen = new HashSet<Produkt>(ReferenceEqualityComparer.Instance);
        var gesehenIds = new HashSet<int>();

        bool Aufnehmen(Produkt p)
        {
            if (p == null)
                return false;
            if (!gesehen.Add(p))
                return false;
            if (p.ProduktID is int pid && !gesehenIds.Add(pid))
                return false;
            result.Add(p);
            return true;
        }

        var liste = zeilen.Where(p => p != null).ToList();
        foreach (var zeile in liste)
            Aufnehmen(zeile);

        // Products without a parent (null or 0) are left out; looking up a parent that has no
        // children yields an empty sequence, not an error.
        var kinderNachVater = (alleProdukte ?? Enumerable.Empty<Produkt>())
            .Where(p => p != null && (p.VaterProduktId ?? 0) > 0)
            .ToLookup(p => p.VaterProduktId!.Value);

        // Children are appended after all given rows, not next to their parent, in the order they
        // have in alleProdukte.
        foreach (var zeile in liste)
        {
            // Rows that are children themselves, such as single search hits, get no further rows
            // added.
            if (zeile.ProduktID is null || zeile.IstKindArtikel)
                continue;

            var kinder = kinderNachVater[zeile.ProduktID.Value];
            foreach (var k in kinder)
                Aufnehmen(k);
        }

        return result;
    }

    /// <summary>Mit Kindern inline einfügen, wenn <paramref name="aufgeklappteIds"/> einen Vater enthält.</summary>
    public static List<Produkt> BaueAnzeigeListe(
        IReadOnlyList<Produkt> seitenZeilen,
        IEnumerable<Produkt>? alleProdukte,
        ISet<int>? aufgeklappteIds)
    {
        var result = new List<Produkt>(seitenZeilen?.Count ?? 0);
        if (seitenZeilen == null)
            return result;

        var kinderNachVater = (alleProdukte ?? Enumerable.Empty<Produkt>())
            .Where(p => p != null && (p.VaterProduktId ?? 0) > 0)
            .ToLookup(p => p.VaterProduktId!.Value);

        // IDs already on the page, so a child that is also a page row is not shown a second time
        // under its parent.
        var zeilenIds = new HashSet<int>(
            seitenZeilen.Where(p => p?.ProduktID is not null).Select(p => p.ProduktID!.Value));

        foreach (var p in seitenZeilen)
        {
            if (p == null)
                continue;
            result.Add(p);
            // Only rows whose ID is in aufgeklappteIds get children; a null set means nothing is
            // expanded.
            if (aufgeklappteIds == null || p.ProduktID is not int vid || !aufgeklappteIds.Contains(vid))
                continue;

            foreach (var k in Sortiere(kinderNachVater[vid]))
            {
                if (k.ProduktID is int kid && zeilenIds.Contains(kid))
                    continue;
                result.Add(k);
            }
        }

        return result;
    }
}
