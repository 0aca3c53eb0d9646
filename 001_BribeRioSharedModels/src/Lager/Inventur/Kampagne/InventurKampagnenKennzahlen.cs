using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
    /// <summary>
    /// Die Kennzahlen des Kampagnen-Cockpits - reine Logik, damit sie ohne Datenbank getestet werden
    /// koennen.
    ///
    /// Grundsatz: Die Kennzahlen leiten sich alle aus der Zuordnung "Lagerort ↔ Sitzung"
    /// (<see cref="InventurKampagneSitzung"/>) ab. Als Kennzahl dient der <b>aktuelle</b> Satz -
    /// ueber <see cref="InventurKampagnenPlatzStand.AktuelleSitzung"/>, nicht ueber
    /// <c>LagerplatzInventur.Status</c>. Wird ein vergessener Platz noch nachtraeglich gefuehrt,
    /// ergaenzt die Kennzahl ihn damit ganz von selbst.
    /// </summary>
    public static class InventurKampagnenKennzahlen
    {
        /// <param name="umfang">Der Umfang der Kampagne (festgehalten bei der Freigabe).</param>
        /// <param name="zuordnungen">
        /// Mindestens die Zuordnungen <b>dieser Kampagne</b>; fremde werden verworfen, so kann der
        /// Aufrufer ohne Vorfilter arbeiten.
        /// </param>
        /// <param name="sitzungen">Miteingebundene Sitzungen. Zuordnungen ohne Sitzung fallen weg.</param>
        /// <param name="lagerorte">Zum Anzeigen der Namen der Lagerorte.</param>
        /// <param name="erwartetJeLagerort">
        /// Die erwarteten Positionen je Lagerort. Ein Lagerort ohne Eintrag erwartet 0 Positionen.
        /// </param>
        /// <param name="positionenOffenerSitzungen">
        /// Die Positionen der <b>aktuellen</b> Saetze. Ungeklaerte Abweichungen und Nachzaehlungen
        /// zaehlen nur bei freigegebenen, noch nicht abgeschlossenen Plaetzen. Bei <c>null</c>
        /// bleiben diese beiden Kennzahlen leer.
        /// </param>
        public static InventurKampagnenStand Berechne(
            InventurKampagne kampagne,
            IEnumerable<InventurKampagnePlatz> umfang,
            IEnumerable<InventurKampagneSitzung> zuordnungen,
            IEnumerable<LagerplatzInventur> sitzungen,
            IEnumerable<LagerOrt> lagerorte,
            IReadOnlyDictionary<int, int> erwartetJeLagerort,
            IEnumerable<InventurPosition> positionenOffenerSitzungen)
        {
            if (kampagne == null) throw new ArgumentNullException(nameof(kampagne));

            // Only assignments whose KampagneId matches this campaign count; a null list or null
            // entries are dropped, so callers may pass every assignment of the company unfiltered.
            var eigeneZuordnungen = (zuordnungen ?? Enumerable.Empty<InventurKampagneSitzung>())
                .Where(z => z != null && z.KampagneId == kampagne.Id)
                .ToList();

            // Duplicate session IDs keep the first occurrence, so ToDictionary cannot throw on
            // repeated rows.
            var sitzungJeId = (sitzungen ?? Enumerable.Empty<LagerplatzInventur>())
                .Where(s => s != null)
                .GroupBy(s => s.Id)
                .ToDictionary(g => g.Key, g => g.First());

            var ortJeId = (lagerorte ?? Enumerable.Empty<LagerOrt>())
                .Where(o => o != null)
                .GroupBy(o => o.Id)
                .ToDictionary(g => g.Key, g => g.First());

            // A missing dictionary means every location expects 0 positions.
            var erwartet = erwartetJeLagerort ?? new Dictionary<int, int>();

            // Umfang und Zuordnung ergeben die Plaetze; ein Lagerort mit Zuordnung gehoert hier mit
            // hinein, auch wenn er nicht im Umfang steht - so faellt nichts still weg.
            var plaetze = (umfang ?? Enumerable.Empty<InventurKampagnePlatz>())
                .Where(p => p != null && p.KampagneId == kampagne.Id)
                .Select(p => p.LagerortId)
                .Concat(eigeneZuordnungen.Select(z => z.LagerortId))
                .Distinct()
                .ToList()
                .Select(id =>
                {
                    // An unknown location leaves ort null; the shelf key, display name and
                    // building check must cope with that.
                    ortJeId.TryGetValue(id, out var ort);
                    // Newest assignment first, ties broken by the higher session ID, so
                    // FirstOrDefault below yields the current session deterministically.
                    // Assignments whose session was not passed in are skipped rather than throwing
                    // on the indexer.
                    var sitzungenDesPlatzes = eigeneZuordnungen
                        .Where(z => z.LagerortId == id && sitzungJeId.ContainsKey(z.InventurId))
                        .OrderByDescending(z => z.ZugeordnetAm)
                        .ThenByDescending(z => z.InventurId)
                        .Select(z => sitzungJeId[z.InventurId])
                        .ToList();
                    return new InventurKampagnenPlatzStand(
                        id,
                        ort,
                        InventurRegalSchluessel.Aus(ort),
                        sitzungenDesPlatzes.FirstOrDefault(),
                        sitzungenDesPlatzes,
                        erwartet.TryGetValue(id, out var soll) ? soll : 0);
                })
                .OrderBy(p => p.Regal)
                .ThenBy(p => p.Lagerort?.DisplayName ?? "", NatuerlicheReihenfolge.Vergleicher)
                .ThenBy(p => p.LagerortId)
                .ToList();

            // Kept as null rather than empty when no positions are given, so Zaehle reports the
            // two open figures as unknown instead of 0.
            var positionen = positionenOffenerSitzungen?.Where(p => p != null).ToList();
            var kennzahlen = Zaehle(plaetze, positionen);

            // Each shelf is counted with the same position list as the whole campaign; Zaehle
            // narrows it to that shelf's current sessions.
            var regale = plaetze
                .GroupBy(p => p.Regal)
                .OrderBy(g => g.Key)
                .Select(g =>
                {
                    var werte = g.ToList();
                    var k = Zaehle(werte, positionen);
                    return new InventurRegalStand(g.Key, k, PhaseDerGruppe(kampagne.Status, k), werte);
                })
                .ToList();

            return new InventurKampagnenStand(
                kampagne,
                kennzahlen,
                Phase(kampagne.Status, kennzahlen),
                regale,
                plaetze,
                // Ueber alle Plaetze der Kampagne, nicht je Regal.
                InventurRegalSchluessel.MehrereGebaeude(plaetze.Select(p => p.Lagerort)));
        }

        /// <summary>
        /// Die Phase aus Kampagnen-Status und Kennzahlen. Vorbereitung und die beiden Endzustaende
        /// sind reine Statusfragen; Zaehlung, Pruefung und Abschlussbereitschaft ergeben sich aus den
        /// Zaehlen.
        /// </summary>
        public static InventurKampagnePhase Phase(InventurKampagneStatus status, InventurKennzahlen k)
        {
            switch (status)
            {
                case InventurKampagneStatus.Vorbereitung: return InventurKampagnePhase.Vorbereitung;
                case InventurKampagneStatus.Abgeschlossen: return InventurKampagnePhase.Abgeschlossen;
                case InventurKampagneStatus.Storniert: return InventurKampagnePhase.Storniert;
            }

            // Status checks come first; a running campaign with zero locations still shows as
            // preparation.
            if (k.PlaetzeGesamt == 0) return InventurKampagnePhase.Vorbereitung;     // kein Platz im Umfang
            // Counting continues while any location is unstarted or fewer positions are counted
            // than expected, e.g. 40 of 42 counted keeps the phase at counting even if every
            // location has started.
            if (k.PlaetzeNichtBegonnen > 0 || k.Gezaehlt < k.PositionenGesamt)
                return InventurKampagnePhase.Zaehlung;
            // All counted but at least one location not closed means review; only when every
            // location is closed is the campaign ready to close.
            if (k.PlaetzeAbgeschlossen < k.PlaetzeGesamt) return InventurKampagnePhase.Pruefung;
            return InventurKampagnePhase.BereitZumAbschluss;
        }

        /// <summary>
        /// "Abweichung ungeklaert" - geteilt vom Cockpit (zaehlt) und vom Abschluss (haelt zurueck),
        /// damit die beiden Sichten dieselbe Wahrheit sehen.
        /// </summary>
        public static bool IstUngeklaert(InventurPosition p)
        {
            // Uncounted positions and positions with no difference are never unresolved; a null
            // difference counts as 0.
            if (p == null || !InventurZaehlRegeln.IstGezaehlt(p)) return false;
            if ((InventurZaehlRegeln.Differenz(p) ?? 0) == 0) return false;
            // An outstanding recount makes the position unresolved even when a reason is already
            // recorded.
            if (p.NachzaehlungErforderlich && !p.NachzaehlungErledigt) return true;
            if (p.AbweichungsGrund == null) return true;
            // Some reasons require a comment; whitespace alone does not satisfy it.
            return InventurZaehlRegeln.BrauchtKommentar(p.AbweichungsGrund.Value) && string.IsNullOrWhiteSpace(p.Kommentar);
        }

        /// <summary>
        /// Die Phase einer Regal-Gruppe. Bei einer laufenden Kampagne ist eine Regal-Gruppe ohne
        /// freigegebenen und ohne abgeschlossenen Platz noch "Vorbereitung"; sonst gilt dieselbe
        /// Phase wie fuer die ganze Kampagne.
        /// </summary>
        private static InventurKampagnePhase PhaseDerGruppe(InventurKampagneStatus status, InventurKennzahlen k)
        {
            // Only for a running campaign: a shelf with nothing released and nothing closed is
            // shown as preparation, although the campaign as a whole may already be counting.
            if (status == InventurKampagneStatus.Laufend
                && k.PlaetzeFreigegeben == 0
                && k.PlaetzeAbgeschlossen == 0)
                return InventurKampagnePhase.Vorbereitung;
            return Phase(status, k);
        }

        /// <summary>
        /// Ungeklaerte Abweichungen und Nachzaehlungen zaehlen <b>nur bei freigegebenen, noch nicht
        /// abgeschlossenen Plaetzen</b>, und zwar ueber den <b>aktuellen</b> Satz. Ohne Positionen
        /// bleiben beide Werte leer.
        /// </summary>
        private static InventurKennzahlen Zaehle(IReadOnlyCollection<InventurKampagnenPlatzStand> plaetze, List<InventurPosition> positionen)
        {
            int? offen = null;
            int? nachzaehlen = null;
            if (positionen != null)
            {
                // IDs der aktuellen Saetze freigegebener, noch nicht abgeschlossener Plaetze.
                var offeneIds = new HashSet<int>(
                    plaetze.Where(p => p.IstFreigegeben && !p.IstAbgeschlossen)
                           .Select(p => p.AktuelleSitzung.Id));
                // Positions of sessions outside the open set, including older non-current sessions
                // of the same location, are ignored.
                var bereichsPositionen = positionen.Where(p => offeneIds.Contains(p.InventurId)).ToList();
                offen = bereichsPositionen.Count(IstUngeklaert);
                nachzaehlen = bereichsPositionen.Count(p => p.NachzaehlungErforderlich && !p.NachzaehlungErledigt);
            }

            return new InventurKennzahlen(
                PlaetzeGesamt: plaetze.Count,
                PlaetzeFreigegeben: plaetze.Count(p => p.IstFreigegeben),
                PlaetzeNichtBegonnen: plaetze.Count(p => p.IstNichtBegonnen),
                PlaetzeAbgeschlossen: plaetze.Count(p => p.IstAbgeschlossen),
                PositionenGesamt: plaetze.Sum(p => p.PositionenGesamt),
                Gezaehlt: plaetze.Sum(p => p.Gezaehlt),
                Geprueft: plaetze.Sum(p => p.Geprueft),
                Abweichungen: plaetze.Sum(p => p.Abweichungen),
                Ungeklaert: offen,
                OffeneNachzaehlungen: nachzaehlen);
        }
    }
}
