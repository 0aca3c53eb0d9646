/*
 * Turns a campaign's places, team members and place assignments into a snapshot of who is
 * responsible: one area per person, one shared area for unassigned places, and a verdict for each
 * shelf. Berechne cleans its inputs and builds a map from place to person. It then passes the
 * filtered places to Bereich and the shelf groups to RegalZustaendigkeit. Kurzliste trims lists
 * for display, and IstFehlend reads error text to detect a missing table or column.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
    /// <summary>
    /// Wer ist verantwortlich? Berechnet die Zuständigkeiten einer Inventur-Kampagne: je Person ein Bereich
    /// mit ihren Plätzen, die keiner Person zugewiesenen Plätze als gemeinsamer Rest und je Regal die
    /// Zuständigkeit (eine Person, mehrere oder keine).
    /// </summary>
    public static class InventurZustaendigkeiten
    {
        /// <summary>
        /// Default cap that Kurzliste uses when no maximum is given.
        /// </summary>
        public const int KurzlisteMaximum = 4;

        /// <param name="plaetze">Plätze der Kampagne; leere Einträge werden übergangen.</param>
        /// <param name="letzteZaehlungJeInventur">Id je Inventur → Zeitpunkt der letzten Zählung.</param>
        public static InventurZustaendigkeitenStand Berechne(
            IReadOnlyList<InventurKampagnenPlatzStand> plaetze,
            IEnumerable<InventurKampagnePerson> personen,
            IEnumerable<InventurKampagnePlatzZuweisung> zuweisungen,
            IReadOnlyDictionary<int, DateTime> letzteZaehlungJeInventur)
        {
            // A null list becomes empty and null entries are dropped, so later lambdas can read
            // place members without checks.
            var liste = (plaetze ?? Array.Empty<InventurKampagnenPlatzStand>()).Where(p => p != null).ToList();

            // Persons are keyed by Id, and the first entry wins for a duplicate Id.
            var team = personen == null
                ? new Dictionary<int, InventurKampagnePerson>()
                : personen.Where(p => p != null).GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());

            // Ein Platz gehört der ersten ihm zugewiesenen Person aus dem Team; weitere Zuweisungen
            // desselben Platzes bleiben unberücksichtigt.
            var personJePlatz = new Dictionary<int, int>();
            foreach (var z in zuweisungen ?? Enumerable.Empty<InventurKampagnePlatzZuweisung>())
            {
                // Skips assignments that have no person, name someone outside the team, or target
                // a place that is already taken. So every stored id is a key of team, which
                // RegalZustaendigkeit relies on.
                if (z?.PersonId is { } id && team.ContainsKey(id) && !personJePlatz.ContainsKey(z.LagerortId))
                    personJePlatz[z.LagerortId] = id;
            }

            // Null means no team member owns the place, so it goes to the shared area.
            int? PersonId(InventurKampagnenPlatzStand platz) =>
                personJePlatz.TryGetValue(platz.LagerortId, out var id) ? id : (int?)null;

            var zeiten = letzteZaehlungJeInventur ?? new Dictionary<int, DateTime>();

            // Every team member gets an area, even with no places. Trimmed names are ordered
            // naturally ("Team 2" before "Team 10"), and Id breaks ties.
            List<InventurZustaendigkeit> personen_ = team.Values
                .OrderBy(p => (p.Name ?? "").Trim(), NatuerlicheReihenfolge.Vergleicher).ThenBy(p => p.Id)
                .Select(p => Bereich(p.Id, p.Name, p.BenutzerId != null, liste.Where(l => PersonId(l) == p.Id), zeiten))
                .ToList<InventurZustaendigkeit>();

            // gesamt stays null when every place has a team member.
            var ausstieg = liste.Where(l => PersonId(l) == null).ToList();
            InventurZustaendigkeit? gesamt = ausstieg.Count == 0
                ? null
                : Bereich(null, "", false, ausstieg, zeiten);

            var regale = liste.GroupBy(p => p.Regal).ToDictionary(g => g.Key, g =>
            {
                // Distinct keeps null as its own entry. A shelf with places of person 3 plus
                // unassigned places yields [3, null] and counts as mixed.
                var personen_im_regal = g.Select(PersonId).Distinct().ToList();
                return RegalZustaendigkeit(personen_im_regal, team);
            });

            return new InventurZustaendigkeitenStand(personen_, gesamt, regale);
        }

        /// <summary>Liefert die ersten Einträge der Liste und die Zahl der übrigen, nicht angezeigten.</summary>
        public static (IReadOnlyList<T> Angezeigt, int Verborgen) Kurzliste<T>(IReadOnlyList<T>? liste, int maximum = KurzlisteMaximum)
        {
            var alle = liste ?? Array.Empty<T>();
            // A negative maximum acts as zero. With six entries and maximum 4, four are shown and
            // 2 are hidden.
            var angezeigt = alle.Take(Math.Max(0, maximum)).ToList();
            return (angezeigt, alle.Count - angezeigt.Count);
        }

        private static InventurZustaendigkeit Bereich(
            int? personId, string name, bool hatKonto,
            IEnumerable<InventurKampagnenPlatzStand> plaetze,
            IReadOnlyDictionary<int, DateTime> zeiten)
        {
            // Materialised once, because the incoming filter is lazy and would otherwise run again
            // for each Sum and for the shelf list.
            var meine = plaetze.ToList();
            DateTime? neuste = null;
            // Only released places count, looked up by their current session's id. If none match,
            // the newest time stays null.
            foreach (var p in meine)
                if (p.IstFreigegeben && zeiten.TryGetValue(p.AktuelleSitzung.Id, out var t) && (neuste == null || t > neuste))
                    neuste = t;
            return new InventurZustaendigkeit(
                personId, (name ?? "").Trim(), hatKonto,
                meine.Select(p => p.Regal).Distinct().OrderBy(r => r).ToList(),
                meine.Count,
                meine.Sum(p => p.PositionenGesamt), meine.Sum(p => p.Gezaehlt), meine.Sum(p => p.Geprueft),
                neuste);
        }

        private static InventurRegalZustaendigkeit RegalZustaendigkeit(
            IReadOnlyList<int?> personenDesRegals, IReadOnlyDictionary<int, InventurKampagnePerson> team)
        {
            // A single non-null id means one person. team[id] cannot miss, because only team ids
            // were stored per place.
            if (personenDesRegals.Count == 1 && personenDesRegals[0] is { } id)
                return new InventurRegalZustaendigkeit(InventurRegalZustaendigArt.EinePerson, id, (team[id].Name ?? "").Trim());
            // Groups are never empty, so a Count other than 1 means several distinct values
            // (mixed). A lone null means no one is responsible.
            return personenDesRegals.Count != 1
                ? new InventurRegalZustaendigkeit(InventurRegalZustaendigArt.Gemischt, null, "")
                : new InventurRegalZustaendigkeit(InventurRegalZustaendigArt.Niemand, null, "");
        }
    }

    /// <summary>
    /// Die Datenbank kennt die Zuständigkeiten der Inventur-Kampagne noch nicht (Migration 245 fehlt).
    /// </summary>
    public sealed class InventurZustaendigkeitenNichtVerfuegbarException : InvalidOperationException
    {
        public const string Meldung =
            "Die Datenbank kennt die Zuständigkeiten der Inventur-Kampagne noch nicht (Migration 245 fehlt). Die Kampagne funktioniert weiter.";

        public InventurZustaendigkeitenNichtVerfuegbarException(Exception? innere = null)
            : base(Meldung, innere) { }

        /// <summary>Erkennt an einer PostgREST/Postgres-Fehlermeldung, dass Tabelle oder Spalte der Zuständigkeiten fehlt.</summary>
        public static bool IstFehlend(string? meldung)
        {
            // Returns true if the text names the table together with one of its codes or phrases,
            // or names person_id together with one of the column codes or phrases. Codes must
            // match exactly, while phrases ignore case.
            if (string.IsNullOrWhiteSpace(meldung)) return false;
            // Tabelle der Zuständigkeiten fehlt
            if (meldung.Contains("inventur_kampagne_personen", StringComparison.OrdinalIgnoreCase) &&
                (meldung.Contains("PGRST205", StringComparison.Ordinal) ||
                 meldung.Contains("42P01", StringComparison.Ordinal) ||
                 meldung.Contains("does not exist", StringComparison.OrdinalIgnoreCase) ||
                 meldung.Contains("could not find the table", StringComparison.OrdinalIgnoreCase) ||
                 meldung.Contains("Ungültiger Objektname", StringComparison.OrdinalIgnoreCase) ||
                 meldung.Contains("Invalid object name", StringComparison.OrdinalIgnoreCase)))
                return true;
            // Spalte person_id fehlt
            return meldung.Contains("person_id", StringComparison.OrdinalIgnoreCase) &&
                   (meldung.Contains("PGRST204", StringComparison.Ordinal) ||
                    meldung.Contains("42703", StringComparison.Ordinal) ||
                    meldung.Contains("does not exist", StringComparison.OrdinalIgnoreCase) ||
                    meldung.Contains("could not find the", StringComparison.OrdinalIgnoreCase) ||
                    meldung.Contains("Ungültiger Spaltenname", StringComparison.OrdinalIgnoreCase) ||
                    meldung.Contains("Invalid column name", StringComparison.OrdinalIgnoreCase));
        }
    }
}
