/*
 * Matches order positions against goods receipts and invoice lines and flags where the three
 * disagree. Berechne walks the order positions in sequence. Each position draws quantities from
 * shared remainder lists of receipts and invoice lines through NimmAnnahmen, NimmRechnungen and
 * Nimm, so earlier positions consume first. Whatever remains afterwards becomes rows of its own,
 * and Baue derives the deviation flags for every row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Eingang;

namespace BribeRio.SharedModels.Einkauf;

public static partial class DreiWegeZeilenRechner
{
    /// <summary>
    /// Equals 0.001; every quantity comparison in Baue allows this much slack.
    /// </summary>
    private static readonly decimal Toleranz = new(1, 0, 0, false, 3);

    public static IReadOnlyList<DreiWegeZeile> Berechne(
        IEnumerable<EinkaufBestellPosition> bestellPositionen,
        IEnumerable<Eingangsposition> angekommenePositionen,
        IEnumerable<BelegEntryLine> rechnungsZeilen)
    {
        var bestell = (bestellPositionen ?? Enumerable.Empty<EinkaufBestellPosition>()).Where(p => p != null).ToList();
        var annahmen = (angekommenePositionen ?? Enumerable.Empty<Eingangsposition>()).Where(p => p != null)
            .Select(p => new Restzeile<Eingangsposition>(p, p.Menge, 0m)).ToList();
        var rechnungen = (rechnungsZeilen ?? Enumerable.Empty<BelegEntryLine>()).Where(z => z != null)
            .Select(z => new Restzeile<BelegEntryLine>(z, z.menge, z.Netto)).ToList();
        var zeilen = new List<DreiWegeZeile>();
        for (var i = 0; i < bestell.Count; i++)
        {
            var p = bestell[i];
            // The later positions decide whether this one may take everything that matches or only
            // its ordered quantity.
            var spaetere = bestell.Skip(i + 1).ToList();
            var angekommen = NimmAnnahmen(annahmen, p, spaetere);
            var berechnet = NimmRechnungen(rechnungen, p, spaetere);

            // The larger of the matched receipts and the position's own delivered quantity counts
            // as arrived.
            var angekommenGesamt = Math.Max(angekommen.Menge, p.GelieferteMenge);
            zeilen.Add(Baue(p.ArtikelNr ?? string.Empty, p.Bezeichnung ?? string.Empty, p.Menge,
                angekommenGesamt, p.GelieferteMenge, berechnet.Menge, berechnet.Netto, berechnet.Treffer,
                DreiWegeHerkunft.Bestellung, i));
        }

        // Receipts that still hold quantity, or were never matched, become unordered rows; partly
        // consumed ones show only their remainder.
        foreach (var u in annahmen)
        {
            zeilen.Add(Baue(string.Empty, u.Zeile.Bezeichnung ?? string.Empty, 0m, u.Menge, 0m, 0m, 0m, false, DreiWegeHerkunft.NurAngekommen));
        }

        // Leftover invoice lines carry an invoice but nothing arrived, so any quantity above 0.001
        // also flags MehrBerechnet.
        foreach (var i in rechnungen)
        {
            zeilen.Add(Baue(i.Zeile.Artikelnr ?? string.Empty, i.Zeile.Beschreibung ?? string.Empty, 0m, 0m, 0m, i.Menge, i.Netto, true, DreiWegeHerkunft.NurBerechnet));
        }

        return zeilen;
    }

    public static IReadOnlyList<DreiWegeZeile> NurAbweichungen(IEnumerable<DreiWegeZeile> zeilen) =>
        (zeilen ?? Enumerable.Empty<DreiWegeZeile>()).Where(z => !z.IstOk).ToList();

    private static DreiWegeZeile Baue(string artikelNr, string bezeichnung, decimal bestellt, decimal angekommen, decimal gebucht, decimal berechnet, decimal berechnetNetto, bool hatRechnungszeile, DreiWegeHerkunft herkunft, int quellIndex = -1)
    {
        var abweichung = DreiWegeAbweichung.Keine;
        // Rows without an order position are always NichtBestellt and skip the
        // ordered-versus-arrived comparison.
        if (herkunft != DreiWegeHerkunft.Bestellung)
        {
            abweichung |= DreiWegeAbweichung.NichtBestellt;
        }
        else if (angekommen < bestellt - Toleranz)
        {
            // Ordered 10: arrived 0.0005 gives NichtAngekommen, 4 gives Untermenge, 10.0008 gives
            // no difference.
            abweichung |= angekommen <= Toleranz ? DreiWegeAbweichung.NichtAngekommen : DreiWegeAbweichung.Untermenge;
        }
        else if (angekommen > bestellt + Toleranz)
        {
            abweichung |= DreiWegeAbweichung.Uebermenge;
        }

        // Billing is compared with the arrived quantity, not the ordered one: arrived 10 and
        // billed 12 gives MehrBerechnet. When nothing arrived and there is no invoice line, no
        // billing flag is added.
        if (angekommen > Toleranz && !hatRechnungszeile)
        {
            abweichung |= DreiWegeAbweichung.NichtBerechnet;
        }
        else if (hatRechnungszeile)
        {
            if (berechnet > angekommen + Toleranz)
            {
                abweichung |= DreiWegeAbweichung.MehrBerechnet;
            }
            else if (berechnet < angekommen - Toleranz)
            {
                abweichung |= DreiWegeAbweichung.WenigerBerechnet;
            }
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
            QuellIndex = quellIndex,
        };
    }

    private static (decimal Menge, decimal Bestell, bool Treffer) NimmAnnahmen(List<Restzeile<Eingangsposition>> rest, EinkaufBestellPosition position, IReadOnlyList<EinkaufBestellPosition> spaetere)
    {
        // Product ID matching applies only when the position has a positive ID. The name fallback
        // is tried only when no ID match exists.
        var treffer = rest.Where(p => position.ProduktId > 0 && p.Zeile.ProduktId == position.ProduktId).ToList();
        if (treffer.Count == 0)
        {
            var name = Normal(position.Bezeichnung);
            if (name.Length > 0)
            {
                treffer = rest.Where(p => Normal(p.Zeile.Bezeichnung) == name).ToList();
            }
        }

        var folgt = spaetere.Any(q => (position.ProduktId > 0 && q.ProduktId == position.ProduktId) || (Normal(position.Bezeichnung).Length > 0 && Normal(q.Bezeichnung) == Normal(position.Bezeichnung)));

        // Two positions for the same product, ordered 5 and 3, against receipts of 10: the first
        // takes 5 because another position follows. The last takes the remaining 5 and shows
        // Uebermenge.
        return Nimm(rest, treffer, folgt ? Math.Max(0m, position.Menge) : decimal.MaxValue);
    }

    private static (decimal Menge, decimal Netto, bool Treffer) NimmRechnungen(List<Restzeile<BelegEntryLine>> rest, EinkaufBestellPosition position, IReadOnlyList<EinkaufBestellPosition> spaetere)
    {
        var artikelNr = Normal(position.ArtikelNr);
        // Article numbers are compared in normalized form. Without one, matching falls back to the
        // description.
        var treffer = artikelNr.Length > 0 ? rest.Where(r => Normal(r.Zeile.Artikelnr) == artikelNr).ToList() : new List<Restzeile<BelegEntryLine>>();
        if (treffer.Count == 0)
        {
            var name = Normal(position.Bezeichnung);
            if (name.Length > 0 && treffer.Count == 0)
            {
                treffer = rest.Where(r => Normal(r.Zeile.Beschreibung) == name).ToList();
            }
        }

        var folgt = spaetere.Any(q => artikelNr.Length > 0 ? Normal(q.ArtikelNr) == artikelNr : Normal(position.Bezeichnung).Length > 0 && Normal(q.Bezeichnung) == Normal(position.Bezeichnung));
        return Nimm(rest, treffer, folgt ? Math.Max(0m, position.Menge) : decimal.MaxValue);
    }

    private static (decimal Menge, decimal Betrag, bool Treffer) Nimm<T>(List<Restzeile<T>> rest, List<Restzeile<T>> treffer, decimal restbedarf)
    {
        decimal menge = 0m;
        decimal betrag = 0m;
        bool getroffen = false;
        foreach (var zeile in treffer)
        {
            // Once the need is used up, the first positive line ends the loop. Zero or negative
            // lines reached before it are still taken in full.
            if (restbedarf <= 0m && zeile.Menge > 0m)
            {
                break;
            }

            // Net is split in proportion to quantity. A line of 4 units and 100 net with a need of
            // 3 gives 3 units and 75, leaving 1 unit and 25 on the line.
            decimal zuordnung = zeile.Menge > 0 ? Math.Min(zeile.Menge, restbedarf) : zeile.Menge;
            decimal anteil = zeile.Menge == 0 ? zeile.Netto : zeile.Netto * zuordnung / zeile.Menge;
            menge += zuordnung;
            betrag += anteil;
            getroffen = true;
            // A negative line, such as a credit, raises the remaining need. The check clamps at
            // decimal.MaxValue instead of overflowing when the need started unlimited.
            restbedarf = zuordnung < 0m && restbedarf > decimal.MaxValue + zuordnung ? decimal.MaxValue : restbedarf - zuordnung;
            zeile.Menge -= zuordnung;
            zeile.Netto -= anteil;
            if (zeile.Menge == 0)
            {
                // Fully used lines leave the shared list, so later positions and the leftover rows
                // no longer see them. treffer is a separate list, so the loop is unaffected.
                rest.Remove(zeile);
            }
        }

        return (menge, betrag, getroffen);
    }

    private static string Normal(string text) => EinkaufTextVergleich.Normal(text);

    private sealed partial class Restzeile<T>
    {
        /// <summary>
        /// Wraps a source line with a mutable remaining quantity and net; the wrapped source object
        /// itself is not modified.
        /// </summary>
        public Restzeile(T zeile, decimal menge, decimal netto) { Zeile = zeile; Menge = menge; Netto = netto; }
        public T Zeile { get; }
        public decimal Menge { get; set; }
        public decimal Netto { get; set; }
    }
}
