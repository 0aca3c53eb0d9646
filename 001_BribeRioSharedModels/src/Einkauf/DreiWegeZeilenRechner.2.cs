using BribeRio.SharedModels.Eingang;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>Eine Zeile der Drei-Wege-Gegenueberstellung.</summary>
public sealed class DreiWegeZeile
{
    /// <summary>Artikelnummer.</summary>
    public string ArtikelNr { get; init; } = string.Empty;
    /// <summary>Bezeichnung.</summary>
    public string Bezeichnung { get; init; } = string.Empty;
    /// <summary>Bestellt</summary>
    public decimal Bestellt { get; init; }
    /// <summary>Angekommen — die Mengen aller Annahmen zu dieser Position.</summary>
    public decimal Angekommen { get; init; }
    /// <summary>Gebucht (gelieferte Menge der Bestellposition).</summary>
    public decimal Gebucht { get; init; }
    /// <summary>Berechnet (Rechnung, Menge).</summary>
    public decimal Berechnet { get; init; }
    /// <summary>Berechnet (Rechnung, Netto).</summary>
    public decimal BerechnetNetto { get; init; }
    /// <summary>Die Position hat eine Rechnungszeile (auch wenn die Menge 0 ist)?</summary>
    public bool HatRechnungszeile { get; init; }
    /// <summary>Die Herkunft: Bestellung, nur angekommen oder nur berechnet.</summary>
    public DreiWegeHerkunft Herkunft { get; init; }
    /// <summary>Die Abweichungen zwischen Bestellt, Angekommen und Berechnet.</summary>
    public DreiWegeAbweichung Abweichung { get; init; }
    /// <summary>Keine Abweichung.</summary>
    public bool IstOk => Abweichung == DreiWegeAbweichung.Keine;
    /// <summary>
    /// Shortfalls, open quantities and under-billing are not disputes; only deliveries or charges
    /// beyond the order, or lines without an order, are.
    /// </summary>
    public bool IstStreitfall => (Abweichung & (DreiWegeAbweichung.Uebermenge | DreiWegeAbweichung.MehrBerechnet | DreiWegeAbweichung.NichtBestellt)) != 0;
    /// <summary>Index der Bestellposition; -1 fuer Zeilen ohne Bestellung.</summary>
    public int QuellIndex { get; init; } = -1;
}

/// <summary>Die Drei-Wege-Gegenueberstellung — als reine Rechnung, ohne Bildschirm.</summary>
public static class DreiWegeZeilenRechner
{
    // Ein Tausendstel Toleranz fuer Mengenvergleiche.
    private const decimal Toleranz = 0.001m;

    /// <summary>
    /// Den Wareneingang (<see cref="Eingangsposition"/>) und die Rechnung (<see cref="BelegEntryLine"/>)
    /// auf die Bestellung legen. Jede Annahme und jede Rechnungszeile gehoert auf hoechstens EINE Bestellposition.
    ///
    /// <para>Die Reihenfolge ist die der Bestellung. Was keiner Bestellposition zugeordnet werden kann,
    /// kommt hinten an: zuerst die nur angekommenen, dann die nur berechneten Zeilen.</para>
    /// </summary>
    public static IReadOnlyList<DreiWegeZeile> Berechne(
        IEnumerable<EinkaufBestellPosition> bestellPositionen,
        IEnumerable<Eingangsposition> angekommenePositionen,
        IEnumerable<BelegEntryLine> rechnungsZeilen)
    {
        var positionen = (bestellPositionen ?? Enumerable.Empty<EinkaufBestellPosition>()).Where(p => p != null).ToList();
        var angekommen = (angekommenePositionen ?? Enumerable.Empty<Eingangsposition>()).Where(p => p != null).ToList();
        var berechnet = (rechnungsZeilen ?? Enumerable.Empty<BelegEntryLine>()).Where(z => z != null).ToList();
        var zeilen = new List<DreiWegeZeile>();

        // Positions are matched in order, and each one removes what it takes, so an earlier
        // position wins a receipt or invoice line that would fit several.
        for (var i = 0; i < positionen.Count; i++)
        {
            var position = positionen[i];
            var passend = NimmAnnahmen(angekommen, position);
            var passendL = NimmRechnungen(berechnet, position);

            // The higher of received receipts and the booked delivered quantity counts, so a
            // delivery booked without receipt records is not reported as missing.
            var geliefert = Math.Max(passend.Sum(a => a.Menge), position.GelieferteMenge);
            zeilen.Add(Baue(
                position.ArtikelNr ?? string.Empty,
                position.Bezeichnung ?? string.Empty,
                position.Menge,
                geliefert,
                position.GelieferteMenge,
                passendL.Sum(r => r.menge),
                passendL.Sum(r => r.Netto),
                passendL.Count > 0,
                DreiWegeHerkunft.Bestellung,
                i));
        }

        // Whatever is still left after every position has claimed its part belongs to no order
        // line; QuellIndex stays -1.
        foreach (var rest in angekommen)
            zeilen.Add(Baue(
                string.Empty,
                rest.Bezeichnung ?? string.Empty,
                0m, rest.Menge, 0m, 0m, 0m,
                false,
                DreiWegeHerkunft.NurAngekommen));

        // Leftover invoice lines come after the leftover receipts, matching the order promised in
        // the summary.
        foreach (var rest in berechnet)
            zeilen.Add(Baue(
                rest.Artikelnr ?? string.Empty,
                rest.Beschreibung ?? string.Empty,
                0m, 0m, 0m, rest.menge, rest.Netto,
                true,
                DreiWegeHerkunft.NurBerechnet));

        return zeilen;
    }

    public static IReadOnlyList<DreiWegeZeile> NurAbweichungen(IEnumerable<DreiWegeZeile> zeilen)
        => (zeilen ?? Enumerable.Empty<DreiWegeZeile>()).Where(z => !z.IstOk).ToList();

    private static DreiWegeZeile Baue(
        string artikelNr, string bezeichnung,
        decimal bestellt, decimal angekommen, decimal gebucht, decimal berechnet, decimal berechnetNetto,
        bool hatRechnungszeile, DreiWegeHerkunft herkunft,
        int quellIndex = -1)
    {
        var abweichung = DreiWegeAbweichung.Keine;

        // Rows without an order get only NichtBestellt; ordered against received is checked only
        // for order rows.
        if (herkunft != DreiWegeHerkunft.Bestellung)
            abweichung |= DreiWegeAbweichung.NichtBestellt;
        else if (angekommen < bestellt - Toleranz)
            abweichung |= angekommen <= Toleranz ? DreiWegeAbweichung.NichtAngekommen : DreiWegeAbweichung.Untermenge;
        else if (angekommen > bestellt + Toleranz)
            abweichung |= DreiWegeAbweichung.Uebermenge;

        // Billed against received, not against ordered: ordered 10, received 8, billed 8 gives no
        // billing deviation.
        if (angekommen > Toleranz && !hatRechnungszeile)
            abweichung |= DreiWegeAbweichung.NichtBerechnet;
        else if (hatRechnungszeile)
        {
            // Die berechnete Menge wird gegen die angekommene verglichen.
            if (berechnet > angekommen + Toleranz)
                abweichung |= DreiWegeAbweichung.MehrBerechnet;
            else if (berechnet < angekommen - Toleranz)
                abweichung |= DreiWegeAbweichung.WenigerBerechnet;
        }

        return new DreiWegeZeile
        {
            ArtikelNr = artikelNr,
            Bezeichnung = bezeichnung,
            Bestellt = bestellt,
            Angekommen = angekommen,
            Gebucht = gebucht,
            Berechnet = berechnet,
            BerechnetNetto = berechnetNetto,
            HatRechnungszeile = hatRechnungszeile,
            Herkunft = herkunft,
            Abweichung = abweichung,
            QuellIndex = quellIndex
        };
    }

    /// <summary>
    /// Alle noch unverteilten Annahmen zur Position — Produkt zuerst, sonst der Name.
    /// Mehrere Wareneingaenge zur selben Position sind alltaeglich.
    /// Genommene Annahmen kommen aus der Liste, damit sie nicht doppelt gezaehlt werden.
    /// </summary>
    private static List<Eingangsposition> NimmAnnahmen(List<Eingangsposition> rest, EinkaufBestellPosition p)
    {
        // Product id 0 or less never matches by id, so such positions fall back to the
        // description.
        var passend = rest.Where(a => p.ProduktId > 0 && a.ProduktId == p.ProduktId).ToList();
        if (passend.Count == 0)
        {
            var name = Normal(p.Bezeichnung);
            // An empty normalized name is never used for matching, so unnamed lines are not swept
            // onto one position.
            if (name.Length > 0)
                passend = rest.Where(a => Normal(a.Bezeichnung) == name).ToList();
        }
        foreach (var a in passend)
            rest.Remove(a);
        return passend;
    }

    /// <summary>
    /// Alle noch passenden Belegzeilen zur Position — Artikelnummer zuerst, sonst der Name.
    /// Die genommenen kommen aus der Liste, damit sie nicht doppelt zaehlen.
    /// </summary>
    private static List<BelegEntryLine> NimmRechnungen(List<BelegEntryLine> rest, EinkaufBestellPosition p)
    {
        // Nummer zuerst, sonst die Bezeichnung.
        var nr = Normal(p.ArtikelNr);
        // Matching by article number replaces name matching entirely as soon as at least one line
        // matches by number.
        var passend = nr.Length > 0
            ? rest.Where(r => Normal(r.Artikelnr) == nr).ToList()
            : new List<BelegEntryLine>();
        if (passend.Count == 0)
        {
            var name = Normal(p.Bezeichnung);
            if (name.Length > 0)
                passend = rest.Where(r => Normal(r.Beschreibung) == name).ToList();
        }
        foreach (var r in passend)
            rest.Remove(r);
        return passend;
    }

    private static string Normal(string? text)
        => EinkaufTextVergleich.Normal(text);
}
