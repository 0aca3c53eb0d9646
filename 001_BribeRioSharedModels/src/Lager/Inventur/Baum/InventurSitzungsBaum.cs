using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;

namespace BribeRio.SharedModels.Lager.Inventur.Baum
{
    /// <summary>
    /// Die Fundes-Ansicht der Inventur: die laufenden und abgeschlossenen
    /// Plätze, geordnet wie das Lager geordnet ist.
    ///
    /// Aus diesem Baum entsteht je Blatt eine Regalkarte mit
    /// gezähltem/gesamt und farblich markierten Zellen; die Tabelle ist
    /// nur ihre Kopfzeile. Der Bericht verkleinert nicht, er bündelt.
    ///
    /// REIN. Kein Repository, kein Viewmodel wird hier geladen: Der Baum
    /// kommt aus den ohnehin geladenen Sitzungsblicken und den geladenen
    /// Lagerorten. Der Filter läuft HIER, auf dem Baum, nicht auf der
    /// flachen Liste. Sortierung: Gebäude, dann Regal (natürliche
    /// Ordnung: Ordner 2 vor Ordner 10), dann Fach; Gruppen ohne Namen
    /// stehen zuletzt. Zwei Sitzungen eines Platzes stehen in der Reihe,
    /// die neueste zuerst. Die Reihenfolge der Eingabeliste hat keinerlei
    /// Einfluss.
    /// </summary>
    public static class InventurSitzungsBaum
    {
        /// <summary>
        /// Builds the tree from scratch on every call. Null sessions or null locations are treated
        /// as empty. The search is applied per entry before any grouping, so every total below
        /// covers only the places that match.
        /// </summary>
        public static InventurBaum Bauen(
            IReadOnlyList<LagerplatzInventur> sitzungen,
            IReadOnlyDictionary<int, LagerOrt> lagerorte,
            string suchtext,
            bool darfSollSehen)
        {
            IReadOnlyList<LagerplatzInventur> quelle =
                sitzungen != null
                    ? sitzungen
                    : (IReadOnlyList<LagerplatzInventur>)Array.Empty<LagerplatzInventur>();
            IReadOnlyDictionary<int, LagerOrt> nachId =
                lagerorte ?? new Dictionary<int, LagerOrt>();
            // The search text is trimmed, so a query of only spaces counts as empty and matches
            // everything.
            string suche = (suchtext ?? "").Trim();

            // Je Sitzung der Platz. Der Name aus dem Kurzcode, Gebäude und
            // Regal kommen aus demselben Schlüssel, den auch der Limit-Lauf
            // der Auswahlliste nimmt (InventurRegalSchluessel).
            List<(InventurRegalSchluessel Regal, InventurBaumPlatz Blatt, LagerOrt Ort)> plaetze =
                new List<(InventurRegalSchluessel, InventurBaumPlatz, LagerOrt)>();
            foreach (LagerplatzInventur sitzung in quelle)
            {
                if (sitzung == null)
                {
                    continue;
                }
                LagerOrt ort;
                // An unknown location id is not an error. The entry stays in the tree with the
                // code "#" plus the id and an empty name, and is flagged as unresolved (the last
                // argument).
                nachId.TryGetValue(sitzung.LagerortId, out ort);
                InventurBaumPlatz blatt = new InventurBaumPlatz(
                    sitzung,
                    sitzung.LagerortId,
                    ort == null ? "#" + sitzung.LagerortId.ToString() : ort.DisplayCode,
                    ort == null ? "" : ort.DisplayName,
                    ort == null);
                if (!Passt(blatt, suche))
                {
                    continue;
                }
                // The shelf key is built from the location, which may be null for unresolved
                // places.
                plaetze.Add((InventurRegalSchluessel.Aus(ort), blatt, ort));
            }

            // The building level only comes into play when the places span several buildings.
            bool mehrereGebaeude = InventurRegalSchluessel.MehrereGebaeude(
                plaetze.Select(p => p.Ort));

            // With a single building every entry gets the key "", so it all ends up in one group.
            // Sorting on Key.Length == 0 puts false before true, so unnamed groups come last.
            // Names are then compared case-insensitively in natural order.
            List<InventurBaumGebaeude> gebaeude = plaetze
                .GroupBy(p => mehrereGebaeude ? p.Regal.Gebaeude : "", StringComparer.InvariantCultureIgnoreCase)
                .OrderBy(g => g.Key.Length == 0)
                .ThenBy(g => g.Key, NatuerlicheReihenfolge.Vergleicher)
                .Select(g => Gebaeude(
                    g.Key,
                    g.Select(p => (p.Regal, p.Blatt)).ToList(),
                    darfSollSehen))
                .ToList();

            // The last value is the number of leaves that passed the filter, not the number of
            // sessions given as input.
            return new InventurBaum(mehrereGebaeude, gebaeude, plaetze.Count);
        }

        /// <summary>Sucht in der Platzbezeichnung, im Lagerortnamen und im
        /// Sitzungsanzeigenamen. Leere Suche passt alles.</summary>
        private static bool Passt(InventurBaumPlatz platz, string suche)
        {
            if (suche.Length == 0)
            {
                return true;
            }
            return Enthaelt(platz.Kurzcode, suche)
                || Enthaelt(platz.Anzeigename, suche)
                || Enthaelt(platz.Sitzung.Anzeige, suche);
        }

        private static bool Enthaelt(string wert, string suche)
        {
            // A null field counts as "" and never matches a non-empty search.
            return (wert ?? "").IndexOf(suche, StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        private static InventurBaumGebaeude Gebaeude(
            string name,
            List<(InventurRegalSchluessel Regal, InventurBaumPlatz Blatt)> plaetze,
            bool darfSollSehen)
        {
            // Shelves are grouped case-insensitively, so "a1" and "A1" form one shelf. The group
            // key becomes part of the shelf's key.
            List<InventurBaumRegal> regaele = plaetze
                .GroupBy(p => p.Regal.Regal, StringComparer.InvariantCultureIgnoreCase)
                .Select(g => (
                    Schluessel: new InventurRegalSchluessel(name, g.Key),
                    Blaetter: g.Select(x => x.Blatt).ToList()))
                .OrderBy(g => g.Schluessel.Regal.Length == 0)
                .ThenBy(g => g.Schluessel)
                .Select(g => Regal(g.Schluessel, g.Blaetter, darfSollSehen))
                .ToList();

            // Counted and total are always summed, even when deviations are unknown.
            int gezaehlt = regaele.Sum(r => r.Gezaehlt);
            int gesamt = regaele.Sum(r => r.Gesamt);
            // EIN Regal ohne bekannte Abweichungen macht das Ergebnis des
            // Gebäudes unbekannt, nicht 0.
            int? abweichungen = regaele.Any(r => r.Abweichungen == null)
                ? (int?)null
                : regaele.Sum(r => r.Abweichungen ?? 0);
            return new InventurBaumGebaeude(name, regaele, gezaehlt, gesamt, abweichungen);
        }

        private static InventurBaumRegal Regal(
            InventurRegalSchluessel schluessel,
            List<InventurBaumPlatz> plaetze,
            bool darfSollSehen)
        {
            // Gleiches Fach: zwei Sitzungen eines Platzes in der REIHE,
            // die neueste zuerst.
            List<InventurBaumPlatz> sortiert = plaetze
                .OrderBy(p => p.Kurzcode, NatuerlicheReihenfolge.Vergleicher)
                .ThenByDescending(p => p.Sitzung.Id)
                .ToList();

            // EINE Blindzählung im Regal macht das Ergebnis des Regals
            // unbekannt, nicht 0 (s. Gebäude oben).
            int? abweichungen = darfSollSehen && sortiert.Any(p => p.Sitzung.Blindzaehlung)
                ? (int?)null
                : (darfSollSehen
                    ? sortiert.Sum(p => p.Sitzung.PositionenMitAbweichung)
                    : (int?)null);

            // The deviation count is null in two cases: when the caller may not see target
            // quantities, and when any session on the shelf is a blind count. Only with permission
            // and no blind count is it a sum, which can be 0. A single null then also makes the
            // building's value null.
            return new InventurBaumRegal(
                schluessel,
                sortiert,
                sortiert.Sum(p => p.Sitzung.PositionenGezaehlt),
                sortiert.Sum(p => p.Sitzung.PositionenGesamt),
                abweichungen);
        }
    }
}
