/*
 * Builds a release plan for an inventory campaign by deciding one action for each requested
 * storage place. The inputs are first cleaned: null items are dropped, and the lookups keyed by id
 * keep the first item when an id repeats. Each distinct requested place then runs through ordered
 * checks: campaign scope, adopted session, whether the place exists, archive status, and finally
 * open sessions. The first check that matches decides the entry, and the plan holds the entries in
 * request order.
 */
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// Planung der Transaktionsfreigabe einer Inventurkampagne:
/// pro gewünschtem Platz, in welchem Zustand die adoptierte Sitzung ist.
public static class InventurKampagneFreigabePlaner
{
    /// <param name="erneutZaehlen">
    /// true: bereits abgeschlossene Kampagnensitzungen dürfen erneut freigegeben
    /// und neu gezählt werden; abgeschlossene Einzelinventuren bleiben unveränderlich.
    /// </param>
    public static InventurFreigabePlan Plane(
        int kampagneId,
        IEnumerable<int> gewuenschtePlaetze,
        IEnumerable<InventurKampagnePlatz> umfang,
        IEnumerable<InventurKampagneSitzung> zuordnungen,
        IEnumerable<LagerplatzInventur> sitzungen,
        IEnumerable<LagerOrt> lagerorte,
        bool erneutZaehlen = false)
    {
        // Only scope rows of this campaign count, so places scoped by other campaigns are treated
        // as out of scope.
        var imUmfangPlaetze = (umfang ?? Enumerable.Empty<InventurKampagnePlatz>())
            .Where(p => p is not null && p.KampagneId == kampagneId)
            .Select(p => p.LagerortId)
            .ToHashSet();

        var zuordnungsListe = (zuordnungen ?? Enumerable.Empty<InventurKampagneSitzung>())
            .Where(z => z is not null)
            .ToList();
        // Keeps the first assignment per session id and is used only to find which campaign, if
        // any, owns an open session.
        var zuordnungJeInventur = zuordnungsListe
            .GroupBy(z => z.InventurId)
            .ToDictionary(g => g.Key, g => g.First());

        // Grouping before ToDictionary keeps the first item per id, so a duplicate id cannot make
        // the dictionary call throw.
        var sitzungJeId = (sitzungen ?? Enumerable.Empty<LagerplatzInventur>())
            .Where(s => s is not null)
            .GroupBy(s => s.Id)
            .ToDictionary(g => g.Key, g => g.First());
        var lagerortJeId = (lagerorte ?? Enumerable.Empty<LagerOrt>())
            .Where(o => o is not null)
            .GroupBy(o => o.Id)
            .ToDictionary(g => g.Key, g => g.First());

        var eintraege = new List<InventurFreigabeEintrag>();

        // Distinct gives a place requested twice a single entry, placed at its first occurrence.
        foreach (var platzId in (gewuenschtePlaetze ?? Enumerable.Empty<int>()).Distinct())
        {
            // The lookup result may stay null, and even out-of-scope entries carry it when it
            // exists.
            lagerortJeId.TryGetValue(platzId, out var lagerort);

            if (!imUmfangPlaetze.Contains(platzId))
            {
                eintraege.Add(new InventurFreigabeEintrag(platzId, lagerort,
                    InventurFreigabeAktion.NichtImUmfang, null));
                continue;
            }

            // Adoptierte Sitzung = neueste Kampagnensitzung zu diesem Platz, die noch existiert.
            var adoptiert = zuordnungsListe
                .Where(z => z.KampagneId == kampagneId
                            && z.LagerortId == platzId
                            && sitzungJeId.ContainsKey(z.InventurId))
                .OrderByDescending(z => z.ZugeordnetAm)
                .ThenByDescending(z => z.InventurId)
                .Select(z => sitzungJeId[z.InventurId])
                .FirstOrDefault();

            // In recount mode only a completed adopted session passes; a missing one or any other
            // status gives NichtErneutZaehlbar. Otherwise any adopted session that is not
            // cancelled counts as already released, so a cancelled one lets the place be created
            // again.
            if (erneutZaehlen)
            {
                // Nur abgeschlossene Kampagnensitzungen sind erneut zählbar.
                if (adoptiert is null || adoptiert.Status != InventurStatus.Abgeschlossen)
                {
                    eintraege.Add(new InventurFreigabeEintrag(platzId, lagerort,
                        InventurFreigabeAktion.NichtErneutZaehlbar, adoptiert));
                    continue;
                }
            }
            else if (adoptiert is not null && adoptiert.Status != InventurStatus.Storniert)
            {
                eintraege.Add(new InventurFreigabeEintrag(platzId, lagerort,
                    InventurFreigabeAktion.BereitsFreigegeben, adoptiert));
                continue;
            }

            // Reached for a place that is in scope but absent from the given storage places; the
            // entry then carries no place.
            if (lagerort is null)
            {
                eintraege.Add(new InventurFreigabeEintrag(platzId, null,
                    InventurFreigabeAktion.NichtMehrVorhanden, null));
                continue;
            }

            if (lagerort.LagerplatzStatusEnum == LagerplatzStatus.Archiviert)
            {
                eintraege.Add(new InventurFreigabeEintrag(platzId, lagerort,
                    InventurFreigabeAktion.Archiviert, null));
                continue;
            }

            // Offene (nicht endgültige) Sitzung trotz fehlender/storniert-Zuordnung?
            var offene = sitzungJeId.Values
                .Where(s => s.LagerortId == platzId && !InventurStatusMaschine.IstEndzustand(s.Status))
                .OrderByDescending(s => s.Id)
                .FirstOrDefault();

            // An open session with no campaign assignment conflicts with a single inventory. One
            // assigned to another campaign reports that campaign's id. One of this campaign counts
            // as already released, even if it was not the adopted session.
            if (offene is not null)
            {
                if (!zuordnungJeInventur.TryGetValue(offene.Id, out var fremdeZuordnung))
                {
                    eintraege.Add(new InventurFreigabeEintrag(platzId, lagerort,
                        InventurFreigabeAktion.KonfliktEinzelinventur, offene));
                }
                else if (fremdeZuordnung.KampagneId != kampagneId)
                {
                    eintraege.Add(new InventurFreigabeEintrag(platzId, lagerort,
                        InventurFreigabeAktion.KonfliktAndereKampagne, offene, fremdeZuordnung.KampagneId));
                }
                else
                {
                    eintraege.Add(new InventurFreigabeEintrag(platzId, lagerort,
                        InventurFreigabeAktion.BereitsFreigegeben, offene));
                }
                continue;
            }

            // A recount entry carries the completed adopted session it replaces, while a new entry
            // carries none.
            eintraege.Add(new InventurFreigabeEintrag(platzId, lagerort,
                erneutZaehlen
                    ? InventurFreigabeAktion.ErneutZaehlen
                    : InventurFreigabeAktion.Anlegen,
                erneutZaehlen ? adoptiert : null));
        }

        return new InventurFreigabePlan(eintraege);
    }
}
