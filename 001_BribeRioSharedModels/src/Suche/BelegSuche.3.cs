/*
 * Decides for one document whether a search request matches its prebuilt index, and which places
 * match. Passt and PasstAlsNummer answer yes or no, while Fundstellen collects the matched entries
 * and turns each into a highlighted snippet through Baue. All three rely on TrefferEintraege. It
 * scans the index's flat text and then its number text, and yields the numbers of entries whose
 * field the group allows. Within a group, a number term that matches replaces the group's ordinary
 * terms.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Suche;

/// <summary>
/// Die Belegsuche pro Beleg: trifft eine Anfrage, und wenn ja, an welcher Stelle.
/// </summary>
public static class BelegSuche
{
    /// <summary>
    /// True, wenn das Dokument die Anfrage erfüllt; <paramref name="bereiche"/> sind dann die Bereiche
    /// der getroffenen Stellen.
    /// </summary>
    /// <param name="strengeNummer">
    /// True: eine Gruppe mit Nummer muss die Nummer treffen, sonst passt der Beleg nicht.
    /// </param>
    public static bool Passt(BelegSuchIndex index, BelegSuchAnfrage anfrage, out BelegFundBereiche bereiche,
        bool strengeNummer = false)
    {
        // Set before any return, so every path reports defined areas: an empty request gives true
        // with no areas.
        bereiche = BelegFundBereiche.Keine;
        // A null or empty request matches every document, but a null index matches none.
        if (anfrage == null || anfrage.IstLeer)
        {
            return true;
        }
        if (index == null)
        {
            return false;
        }
        foreach (BelegSuchGruppe gruppe in anfrage.Gruppen)
        {
            // When the group's number term matches, the group is satisfied and its ordinary terms
            // are skipped. Without strict mode, a missed number falls through to the term check.
            if (gruppe.Nummer != null)
            {
                bool hatNummer = false;
                foreach (int eintrag in TrefferEintraege(index, gruppe, gruppe.Nummer))
                {
                    hatNummer = true;
                    // Each hit adds the bit of its field's area; for example, a hit in
                    // KundeTelefon sets the Kunde bit.
                    bereiche |= BelegSuchFeldInfo.AlsMaske(BelegSuchFeldInfo.Bereich(index.FeldVon(eintrag)));
                }
                if (hatNummer)
                {
                    continue;
                }
                if (strengeNummer)
                {
                    bereiche = BelegFundBereiche.Keine;
                    return false;
                }
            }
            // Terms are ANDed within a group and groups are ANDed with each other, so one term
            // without any allowed hit rejects the document.
            foreach (SuchBegriff begriff in gruppe.Begriffe)
            {
                bool hatBegriff = false;
                foreach (int eintrag in TrefferEintraege(index, gruppe, begriff))
                {
                    hatBegriff = true;
                    bereiche |= BelegSuchFeldInfo.AlsMaske(BelegSuchFeldInfo.Bereich(index.FeldVon(eintrag)));
                }
                if (!hatBegriff)
                {
                    // Cleared so that a false result never carries areas from groups that matched
                    // earlier.
                    bereiche = BelegFundBereiche.Keine;
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>Die strenge Nummernsuche: jeder Nummern-Begriff trifft einen Eintrag.</summary>
    public static bool PasstAlsNummer(BelegSuchIndex index, BelegSuchAnfrage anfrage)
    {
        // Groups without a number term are ignored here; only the number terms of the groups must
        // match.
        if (index == null || anfrage == null || !anfrage.HatNummer)
        {
            return false;
        }
        foreach (BelegSuchGruppe gruppe in anfrage.Gruppen)
        {
            // Any stops the lazy iterator after its first yielded entry.
            if (gruppe.Nummer != null && !TrefferEintraege(index, gruppe, gruppe.Nummer).Any())
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Die gefundenen Stellen eines Belegs, je Feld zu einer Fundstelle gefaltet. Der Index muss aus
    /// dem vollen Text gebaut sein.
    /// </summary>
    public static IReadOnlyList<BelegFundstelle> Fundstellen(BelegSuchIndex index, BelegSuchAnfrage anfrage,
        bool nurAusserhalbDerZeile = false)
    {
        if (index == null || anfrage == null || anfrage.IstLeer)
        {
            return Array.Empty<BelegFundstelle>();
        }
        // The snippets read each entry's stored value, which only the full index holds.
        if (!index.HatWerte)
        {
            throw new ArgumentException("Fundstellen brauchen den vollen Index (BelegSuchIndex.Baue).",
                nameof(index));
        }

        // Die getroffenen Einträge mit den Begriffen, die sie getroffen haben.
        var treffer = new Dictionary<int, List<SuchBegriff>>();
        // Records which terms hit an entry. The Contains check is needed because TrefferEintraege
        // can yield the same entry from both of its passes.
        void Merke(int eintrag, SuchBegriff begriff)
        {
            if (!treffer.TryGetValue(eintrag, out List<SuchBegriff> begriffe))
            {
                treffer[eintrag] = begriffe = new List<SuchBegriff>(2);
            }
            if (!begriffe.Contains(begriff))
            {
                begriffe.Add(begriff);
            }
        }
        foreach (BelegSuchGruppe gruppe in anfrage.Gruppen)
        {
            // Same grouping rule as Passt, but a term without hits does not abort here; whatever
            // matches is collected.
            if (gruppe.Nummer != null)
            {
                bool hatNummer = false;
                foreach (int eintrag in TrefferEintraege(index, gruppe, gruppe.Nummer))
                {
                    hatNummer = true;
                    Merke(eintrag, gruppe.Nummer);
                }
                if (hatNummer)
                {
                    continue;
                }
            }
            foreach (SuchBegriff begriff in gruppe.Begriffe)
            {
                foreach (int eintrag in TrefferEintraege(index, gruppe, begriff))
                {
                    Merke(eintrag, begriff);
                }
            }
        }
        // A request that hits nothing gives an empty list.
        if (treffer.Count == 0)
        {
            return Array.Empty<BelegFundstelle>();
        }

        // Die Begriffe, die das Raster schon beantwortet.
        HashSet<SuchBegriff> rasterBegriffe = null;
        // Collects every term that already hits a field shown as a grid column, so those terms
        // need no extra snippet.
        if (nurAusserhalbDerZeile)
        {
            rasterBegriffe = new HashSet<SuchBegriff>();
            foreach (KeyValuePair<int, List<SuchBegriff>> paar in treffer)
            {
                if (BelegSuchFeldInfo.ImRaster(index.FeldVon(paar.Key)))
                {
                    rasterBegriffe.UnionWith(paar.Value);
                }
            }
        }

        // Je Feld eine Fundstelle, nach der Zahl ihrer Begriffe geordnet; gleiche Feldtreffer (Feld,
        // Position, Zusatz und Wert) sind eine einzige Fundstelle.
        var kandidaten = new List<(BelegSuchEintrag Feld, List<SuchBegriff> Begriffe)>();
        var gesehen = new HashSet<(BelegSuchFeld Feld, int Position, string Zusatz, string Wert)>();
        foreach (KeyValuePair<int, List<SuchBegriff>> paar in treffer)
        {
            int eintrag = paar.Key;
            List<SuchBegriff> begriffe = paar.Value;
            BelegSuchEintrag k = index.Eintraege[eintrag];
            // Skips grid fields and entries explained entirely by grid terms. If a term hits both
            // Nummer and Bestellnummer, the Bestellnummer entry is dropped. If Bestellnummer also
            // hits a second term that no grid field hits, it is kept.
            if (rasterBegriffe != null && (BelegSuchFeldInfo.ImRaster(k.Feld)
                || begriffe.All(rasterBegriffe.Contains)))
            {
                continue;
            }
            // For equal field, position, extra and value, only the first entry seen is kept,
            // together with its own term list.
            if (gesehen.Add((k.Feld, k.PositionNr, k.Zusatz, k.Wert)))
            {
                kandidaten.Add((k, begriffe));
            }
        }
        // Entries hit by more terms come first; ties are ordered by the area's enum order, then
        // position number, then field.
        return kandidaten.OrderByDescending(t => t.Begriffe.Count)
            .ThenBy(t => BelegSuchFeldInfo.Bereich(t.Feld.Feld))
            .ThenBy(t => t.Feld.PositionNr)
            .ThenBy(t => t.Feld.Feld)
            .Select(t => Baue(t.Feld, t.Begriffe))
            .ToList();
    }

    private static BelegFundstelle Baue(BelegSuchEintrag eintrag, List<SuchBegriff> begriffe)
    {
        // Marks the terms in a single-line form of the value, with number-aware matching for
        // number fields, and cuts the snippet around those marks.
        string einzeilig = SuchMarkierung.Einzeilig(eintrag.Wert);
        IReadOnlyList<TextBereich> markierungen = SuchMarkierung.Finde(einzeilig, begriffe,
            BelegSuchFeldInfo.IstNummer(eintrag.Feld));
        SuchAusschnitt ausschnitt = SuchMarkierung.Ausschnitt(einzeilig, markierungen, 28, 90);
        return new BelegFundstelle(eintrag.Feld, eintrag.PositionNr, eintrag.Zusatz, einzeilig, markierungen,
            ausschnitt, begriffe.Count);
    }

    /// <summary>Die Einträge, die einen Begriff treffen: erst im Text, dann in der Nummernform.</summary>
    private static IEnumerable<int> TrefferEintraege(BelegSuchIndex index, BelegSuchGruppe gruppe,
        SuchBegriff begriff)
    {
        // An empty norm yields nothing, so an empty term never matches every entry.
        if (begriff.Norm.Length == 0)
        {
            yield break;
        }
        string text = index.Text;
        int stelle = text.IndexOf(begriff.Norm, StringComparison.Ordinal);
        while (stelle >= 0)
        {
            // Maps the text position to its entry. The next search starts at that entry's end, so
            // each entry is yielded at most once per pass, however often the term occurs in it.
            int eintrag = index.EintragAn(stelle);
            if (gruppe.Erlaubt(index.FeldVon(eintrag)))
            {
                yield return eintrag;
            }
            int ende = index.EndeVon(eintrag);
            // Ends the scan once the entry reaches the end of the text.
            if (ende >= text.Length)
            {
                break;
            }
            stelle = text.IndexOf(begriff.Norm, ende, StringComparison.Ordinal);
        }
        // The second pass searches the number form in the separate number text and can yield an
        // entry that the first pass already returned.
        if (begriff.Nummernform.Length == 0 || index.NummernText.Length == 0)
        {
            yield break;
        }
        string nummern = index.NummernText;
        int nummernStelle = nummern.IndexOf(begriff.Nummernform, StringComparison.Ordinal);
        while (nummernStelle >= 0)
        {
            // The number text is split into sections, each belonging to one entry. The scan
            // resumes after the section's end, as in the first pass.
            int abschnitt = index.NummernAbschnittAn(nummernStelle);
            int eintrag = index.NummernEintrag[abschnitt];
            if (gruppe.Erlaubt(index.FeldVon(eintrag)))
            {
                yield return eintrag;
            }
            int ende = index.NummernEndeVon(abschnitt);
            if (ende >= nummern.Length)
            {
                break;
            }
            nummernStelle = nummern.IndexOf(begriff.Nummernform, ende, StringComparison.Ordinal);
        }
    }
}
