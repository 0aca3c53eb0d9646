using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Suche
{
    /// <summary>
    /// Die Suche über den Index eines Belegs: ob er zur Anfrage passt, in welchen
    /// Bereichen, und an welchen Stellen.
    /// </summary>
    public static class BelegSuche
    {
        /// <summary>
        /// Passt der Beleg, und <b>wo</b>.
        /// <para>
        /// Trifft die Nummer einer Gruppe, gilt die Gruppe als erfüllt. Mit
        /// <c>strengeNummer</c> passt der Beleg nicht, wenn eine Gruppe eine Nummer hat und
        /// diese nicht trifft; ohne es werden dann die Begriffe der Gruppe geprüft, und jeder
        /// Begriff muss einen Treffer haben.
        /// </para>
        /// </summary>
        public static bool Passt(
            BelegSuchIndex index,
            BelegSuchAnfrage anfrage,
            out BelegFundBereiche bereiche,
            bool strengeNummer = false)
        {
            // Areas start empty, and every failing path resets them to empty, so a false result
            // never reports any areas.
            bereiche = BelegFundBereiche.Keine;
            // A null or empty query matches every document, even one without an index, and reports
            // no areas.
            if (anfrage is null || anfrage.IstLeer) return true;
            if (index is null) return false;

            foreach (var gruppe in anfrage.Gruppen)
            {
                if (gruppe.Nummer is not null)
                {
                    // Trifft die Nummer, sind die Begriffe der Gruppe nicht mehr zu prüfen.
                    bool nummerPasst = false;
                    // All hits are walked instead of stopping at the first, so every area the
                    // number appears in is recorded.
                    foreach (int treffer in TrefferEintraege(index, gruppe, gruppe.Nummer))
                    {
                        nummerPasst = true;
                        bereiche |= BelegSuchFeldInfo.AlsMaske(BelegSuchFeldInfo.Bereich(index.FeldVon(treffer)));
                    }

                    if (nummerPasst) continue;
                    // Only strict mode rejects here; otherwise a number miss falls through to the
                    // term check of the same group.
                    if (strengeNummer) { bereiche = BelegFundBereiche.Keine; return false; }
                }

                foreach (var begriff in gruppe.Begriffe)
                {
                    bool begriffPasst = false;
                    foreach (int treffer in TrefferEintraege(index, gruppe, begriff))
                    {
                        begriffPasst = true;
                        bereiche |= BelegSuchFeldInfo.AlsMaske(BelegSuchFeldInfo.Bereich(index.FeldVon(treffer)));
                    }

                    // Terms are combined with AND: one term with no hit in an allowed field fails
                    // the whole document.
                    if (!begriffPasst) { bereiche = BelegFundBereiche.Keine; return false; }
                }
            }

            return true;
        }

        /// <summary>
        /// Tragen die Belegnummern <i>und nichts sonst</i> die Anfrage? Jede Gruppe mit
        /// einer Nummer muss diese treffen.
        /// </summary>
        public static bool PasstAlsNummer(BelegSuchIndex index, BelegSuchAnfrage anfrage)
        {
            // A query without any number never counts as a number match. Groups without a number
            // are not checked.
            if (index is null || anfrage is null || !anfrage.HatNummer) return false;
            foreach (var gruppe in anfrage.Gruppen)
                if (gruppe.Nummer is not null && !TrefferEintraege(index, gruppe, gruppe.Nummer).Any())
                    return false;
            return true;
        }

        /// <summary>
        /// Die gefundenen Stellen: je Eintrag einmal, mit einem kurzen Auszug.
        /// Nur bei einem Index mit Werten.
        /// <para>
        /// Mit <paramref name="nurAusserhalbDerZeile"/> fallen Einträge weg, die in einer
        /// Rasterspalte der Zeile stehen, und solche, deren Begriffe alle schon in einer
        /// Rasterspalte getroffen wurden.
        /// </para>
        /// </summary>
        public static IReadOnlyList<BelegFundstelle> Fundstellen(
            BelegSuchIndex index,
            BelegSuchAnfrage anfrage,
            bool nurAusserhalbDerZeile = false)
        {
            if (index is null || anfrage is null || anfrage.IstLeer)
                return Array.Empty<BelegFundstelle>();
            if (!index.HatWerte)
                throw new ArgumentException(
                    "Fundstellen brauchen den vollen Index (BelegSuchIndex.Baue).", nameof(index));

            // Eintrag → die Begriffe, die ihn getroffen haben (jeder Begriff einmal)
            var treffer = new Dictionary<int, List<SuchBegriff>>();
            void Merke(int eintrag, SuchBegriff begriff)
            {
                if (!treffer.TryGetValue(eintrag, out var stellenBegriffe))
                    treffer[eintrag] = stellenBegriffe = new List<SuchBegriff>(2);
                // One entry can be yielded for the same term by both the text pass and the
                // number-form pass, so each term is kept once per entry. The term count drives the
                // ranking.
                if (!stellenBegriffe.Contains(begriff))
                    stellenBegriffe.Add(begriff);
            }

            // Unlike Passt, no group has to be fully met here; every term collects whatever
            // entries it hits.
            foreach (var gruppe in anfrage.Gruppen)
            {
                if (gruppe.Nummer is not null)
                {
                    bool gefunden = false;
                    foreach (int eintrag in TrefferEintraege(index, gruppe, gruppe.Nummer))
                    {
                        gefunden = true;
                        Merke(eintrag, gruppe.Nummer);
                    }

                    // A number hit replaces the group's terms, as it does in Passt.
                    if (gefunden) continue;
                }

                foreach (var begriff in gruppe.Begriffe)
                    foreach (int eintrag in TrefferEintraege(index, gruppe, begriff))
                        Merke(eintrag, begriff);
            }

            if (treffer.Count == 0) return Array.Empty<BelegFundstelle>();

            // Die Begriffe, die schon ein Rasterfeld der Zeile getroffen haben.
            HashSet<SuchBegriff> zeile = null;
            if (nurAusserhalbDerZeile)
            {
                zeile = new HashSet<SuchBegriff>();
                // This is computed over all hits before any filtering, because an entry outside
                // the grid is dropped only when all of its terms were already hit in a grid field.
                foreach (var (eintrag, stellenBegriffe) in treffer)
                    if (BelegSuchFeldInfo.ImRaster(index.FeldVon(eintrag)))
                        zeile.UnionWith(stellenBegriffe);
            }

            var alle = new List<(BelegSuchEintrag Eintrag, List<SuchBegriff> Begriffe)>();
            var gesehen = new HashSet<(BelegSuchFeld, int, string, string)>();
            foreach (var (eintragIndex, stellenBegriffe) in treffer)
            {
                var eintrag = index.Eintraege[eintragIndex];
                if (zeile is not null && (BelegSuchFeldInfo.ImRaster(eintrag.Feld)
                        || stellenBegriffe.All(zeile.Contains)))
                    continue;

                // Gleiche Einträge (Feld, Position, Zusatz, Wert) nur einmal.
                if (!gesehen.Add((eintrag.Feld, eintrag.PositionNr, eintrag.Zusatz, eintrag.Wert))) continue;
                alle.Add((eintrag, stellenBegriffe));
            }

            // Entries hit by more terms come first. Ties go by the enum order of the area, then
            // position number, then field.
            return alle
                .OrderByDescending(t => t.Begriffe.Count)
                .ThenBy(t => BelegSuchFeldInfo.Bereich(t.Eintrag.Feld))
                .ThenBy(t => t.Eintrag.PositionNr)
                .ThenBy(t => t.Eintrag.Feld)
                .Select(t => Baue(t.Eintrag, t.Begriffe))
                .ToList();
        }

        private static BelegFundstelle Baue(BelegSuchEintrag eintrag, List<SuchBegriff> begriffe)
        {
            // Markierungen und Auszug beziehen sich auf den einzeilig gemachten Wert.
            string einzeilig = SuchMarkierung.Einzeilig(eintrag.Wert);
            var markierungen = SuchMarkierung.Finde(einzeilig, begriffe, BelegSuchFeldInfo.IstNummer(eintrag.Feld));
            // Wider context than the KurzerAusschnitt defaults: 28 characters before the mark and
            // up to 90 in all, against 10 and 48.
            var ausschnitt = SuchMarkierung.Ausschnitt(einzeilig, markierungen, 28, 90);
            return new BelegFundstelle(
                eintrag.Feld, eintrag.PositionNr, eintrag.Zusatz, einzeilig,
                markierungen, ausschnitt, begriffe.Count);
        }

        private static IEnumerable<int> TrefferEintraege(
            BelegSuchIndex index, BelegSuchGruppe gruppe, SuchBegriff begriff)
        {
            // An empty term would match at every position, so it yields nothing and the
            // number-form pass is skipped too.
            if (begriff.Norm.Length == 0) yield break;

            string feld = index.Text;
            int position = feld.IndexOf(begriff.Norm, StringComparison.Ordinal);
            while (position >= 0)
            {
                int eintrag = index.EintragAn(position);
                // Hits in fields the group does not allow are skipped, but the search still moves
                // past that entry.
                if (gruppe.Erlaubt(index.FeldVon(eintrag))) yield return eintrag;

                // The search resumes at the end of the hit entry, so each entry is yielded at most
                // once per pass even if the term occurs in it several times.
                int ende = index.EndeVon(eintrag);
                // Stops once the entry reaches the end of the text, which keeps the start index
                // passed to IndexOf in range.
                if (ende >= feld.Length) break;
                position = feld.IndexOf(begriff.Norm, ende, StringComparison.Ordinal);
            }

            // The second pass runs only when the term has a number form and the index has number
            // text. Its hits may repeat entries the first pass already yielded.
            if (begriff.Nummernform.Length == 0 || index.NummernText.Length == 0) yield break;

            string nummern = index.NummernText;
            int nummernPosition = nummern.IndexOf(begriff.Nummernform, StringComparison.Ordinal);
            while (nummernPosition >= 0)
            {
                // NummernEintrag maps the section to its entry, and the entry's field decides
                // whether the hit is allowed.
                int abschnitt = index.NummernAbschnittAn(nummernPosition);
                int eintrag = index.NummernEintrag[abschnitt];
                if (gruppe.Erlaubt(index.FeldVon(eintrag))) yield return eintrag;

                int ende = index.NummernEndeVon(abschnitt);
                if (ende >= nummern.Length) break;
                nummernPosition = nummern.IndexOf(begriff.Nummernform, ende, StringComparison.Ordinal);
            }
        }
    }
}
