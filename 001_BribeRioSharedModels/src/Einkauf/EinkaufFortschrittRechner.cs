using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Versand;

namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Rechnet aus einer Einkaufsbestellung die Stationen ihres Fortschritts: die Hauptlinie
    /// vom Bestellen bis zum Abschluss und den Abzweig für Prüfung, Behalten und Retoure.
    /// Die Stationen tragen Schlüssel, keine Bezeichnungen – die Anzeige übersetzt sie selbst.
    /// </summary>
    public static class EinkaufFortschrittRechner
    {
        /// <summary>Die Stationen der Hauptlinie in ihrer Reihenfolge.</summary>
        private static readonly EinkaufStationArt[] Hauptweg =
        {
            EinkaufStationArt.Bestellt,
            EinkaufStationArt.InLieferung,
            EinkaufStationArt.Zugestellt,
            EinkaufStationArt.Warenannahme,
            // Die Prüfung kommt vor dem Buchen: geprüft wird die Ware, die man annimmt.
            EinkaufStationArt.Qualitaetspruefung,
            EinkaufStationArt.BereitZumBuchen,
            EinkaufStationArt.Gebucht,
            EinkaufStationArt.RechnungDa,
            EinkaufStationArt.BuchhaltungFreigegeben,
            EinkaufStationArt.InBuchhaltungGebucht,
            EinkaufStationArt.Bezahlt,
            EinkaufStationArt.Abgeschlossen
        };

        /// <summary>
        /// Der Fortschritt einer Bestellung. Ohne Wareneingang, ohne Prüfung und ohne Abweichung –
        /// was die Bestellung selbst nicht kennt, zählt hier nicht.
        /// </summary>
        /// <param name="bestellung">Die Bestellung, nach der gerechnet wird.</param>
        public static EinkaufFortschritt Berechne(
            EinkaufBestellung bestellung,
            EinkaufFortschrittPlan? plan = null)
        {
            // Without an order there is only the single neutral point "Bestellt", and no branch.
            if (bestellung == null) return Berechne((FortschrittLage?)null, plan);
            // The order alone knows no goods receipt, no quality check and no accounting booking.
            // The empty receipt and the two false flags mean those stations are never reached from
            // here, and there is never a deviation.
            return Berechne(new FortschrittLage(
                bestellung.StatusEnum,
                bestellung.Zustellaussicht.Lage,
                !string.IsNullOrWhiteSpace(bestellung.Sendungsnummer),
                WareneingangStand.Leer,
                bestellung.IstBuchhaltungFreigegeben,
                false,
                bestellung.RetoureStatusEnum,
                bestellung.GutschriftAm,
                bestellung.GutschriftBetrag,
                RechnungLiegtVor(bestellung),
                bestellung.Bezahlt,
                false,
                false), plan);
        }

        /// <summary>Ob die Rechnung da ist – als Nummer oder weil die Bestellung vollständig berechnet ist.</summary>
        public static bool RechnungLiegtVor(EinkaufBestellung bestellung) =>
            bestellung != null && (!string.IsNullOrWhiteSpace(bestellung.RechnungsNr) ||
                bestellung.BerechnetStatusEnum == EinkaufBerechnetStatus.VollstaendigBerechnet);


        /// <summary>
        /// Der Fortschritt aus einer Lage: Hauptlinie, Abzweig und die Stelle der Warenannahme.
        /// </summary>
        /// <param name="lageOderNull">Wo die Bestellung steht; ohne Lage bleibt nur der Punkt "Bestellt".</param>
        public static EinkaufFortschritt Berechne(FortschrittLage? lageOderNull,
            EinkaufFortschrittPlan? plan = null)
        {
            // A missing position yields one neutral "Bestellt" point with an empty branch and no
            // cancellation flag.
            if (lageOderNull is not FortschrittLage lage)
                return new EinkaufFortschritt(BaueOffen(EinkaufStationArt.Bestellt), Array.Empty<EinkaufStation>(), 0, false);

            // Storniert zeigt nur einen einzelnen Punkt.
            if (lage.Status == EinkaufBestellStatus.Storniert)
                return new EinkaufFortschritt(BaueOffen(EinkaufStationArt.Storniert), Array.Empty<EinkaufStation>(), 0, true);

            // Without a plan the shared default applies. It counts the goods stations but not the
            // quality check or the commercial stations.
            var hauptweg = BaueHauptlinie(lage, plan ?? EinkaufFortschrittPlan.Standard);
            var abzweig = BaueAbzweig(lage);
            // The receipt station can be missing when the plan drops it and the order has not
            // reached it. The position then falls back to 0 rather than -1.
            int wareneingang = hauptweg.FindIndex(s => s.Art == EinkaufStationArt.Warenannahme);
            return new EinkaufFortschritt(hauptweg, abzweig, wareneingang < 0 ? 0 : wareneingang, false);
        }

        /// <summary>Die Vorstufe der Bestellung, falls es eine gibt, und dann der Hauptweg.</summary>
        private static List<EinkaufStation> BaueHauptlinie(FortschrittLage lage, EinkaufFortschrittPlan plan)
        {
            // Am Anfang der Linie steht, was es noch nicht als Bestellung gibt: der Entwurf oder die Anfrage.
            var vorstufen = new List<EinkaufStationArt>();
            // Only draft and inquiry get a step before the main path. Every other status starts at
            // "Bestellt".
            if (lage.Status == EinkaufBestellStatus.Entwurf) vorstufen.Add(EinkaufStationArt.Entwurf);
            else if (lage.Status == EinkaufBestellStatus.Angefragt) vorstufen.Add(EinkaufStationArt.Angefragt);

            // The step before the main path comes first, so index order follows the path order.
            var arten = vorstufen.Concat(Hauptweg).ToList();

            // Die Stationen, die dieser Plan weglässt, fallen raus – bis auf die erreichte.
            var wieWeit = WieWeitArt(lage, plan);
            // The station reached always stays, even when the plan drops it, so the current marker
            // never disappears. Example: with the quality check off and checked goods,
            // "Qualitaetspruefung" still shows as current.
            arten = plan.Filtere(arten, wieWeit).ToList();

            // The guard only matters if the reached station is somehow not in the list. The line
            // then shows the first station as current.
            int erreichtBis = arten.IndexOf(wieWeit);
            if (erreichtBis < 0) erreichtBis = 0;
            // Fertig ist die Linie erst, wenn sie auf der letzten Station "Abgeschlossen" steht;
            // dann ist sie ganz grün.
            bool fertig = erreichtBis == arten.Count - 1 && arten[^1] == EinkaufStationArt.Abgeschlossen;
            // Stations before the reached one are done, the reached one is current, and the rest
            // are open. The whole line turns green only once it stands on "Abgeschlossen".
            return arten.Select((art, i) => new EinkaufStation(art,
                i < erreichtBis ? StationZustand.Erledigt
                    : i == erreichtBis ? StationZustand.Aktuell
                    : StationZustand.Offen,
                fertig ? StationTon.Gruen : StationTon.Neutral,
                Schluessel(art))).ToList();
        }

        /// <summary>
        /// Bis zu welcher Station die Bestellung gekommen ist – die kaufmännischen Stationen
        /// nur, soweit der Plan sie nutzt.
        /// </summary>
        private static EinkaufStationArt WieWeitArt(FortschrittLage lage, EinkaufFortschrittPlan plan)
        {
            // The checks below only ever push the station forward through Weiter. Their order
            // therefore cannot move a later result back.
            var art = EinkaufStationArt.Bestellt;
            if (lage.Status == EinkaufBestellStatus.Entwurf) art = EinkaufStationArt.Entwurf;
            else if (lage.Status == EinkaufBestellStatus.Angefragt) art = EinkaufStationArt.Angefragt;

            // Unterwegs heißt: versandt, teilweise geliefert, beim Spediteur unterwegs
            // oder mit Sendungsnummer und noch nicht zugestellt.
            if (lage.Status is EinkaufBestellStatus.TeilweiseGeliefert or EinkaufBestellStatus.Gesendet || IstUnterwegs(lage.Zustellung) || (lage.HatSendungsnummer && lage.Zustellung != ZustellLage.Zugestellt))
                art = Weiter(art, EinkaufStationArt.InLieferung);

            // Delivered counts from either the tracking state or the order status, whichever says
            // so first.
            if (lage.Zustellung == ZustellLage.Zugestellt || lage.Status is EinkaufBestellStatus.Geliefert or EinkaufBestellStatus.Zugestellt)
                art = Weiter(art, EinkaufStationArt.Zugestellt);

            // Angenommen ist, was der Wareneingang angenommen hat – nicht, was zugestellt ist.
            if (lage.Wareneingang.Angenommen > 0)
                art = Weiter(art, EinkaufStationArt.Warenannahme);

            // The quality check only moves the line forward when the position reports it. Orders
            // read from an order alone never get there.
            if (lage.QsGeprueft) art = Weiter(art, EinkaufStationArt.Qualitaetspruefung);

            // BereitZumBuchen und Gebucht richten sich nach dem Stand des Wareneingangs.
            if (lage.Wareneingang.IstBereitZumBuchen) art = Weiter(art, EinkaufStationArt.BereitZumBuchen);
            // When goods are fully booked, the line reaches "Gebucht" even without
            // "BereitZumBuchen", because Weiter jumps to the later station.
            if (lage.Wareneingang.IstVollstaendigGebucht) art = Weiter(art, EinkaufStationArt.Gebucht);

            // Rechnung, Freigabe, Verbuchung und Bezahlung zählen erst, wenn die Ware zugestellt ist,
            // und nur, wo der Plan die Station nutzt.
            if (art >= EinkaufStationArt.Zugestellt)
            {
                // This comparison and Weiter rely on the EinkaufStationArt values rising along the
                // path. Reordering the enum changes which stations count as reached.
                if (lage.RechnungLiegtVor && plan.Nutzt(EinkaufStationArt.RechnungDa))
                    art = Weiter(art, EinkaufStationArt.RechnungDa);
                // Each commercial step is checked on its own. Payment without an invoice still
                // moves the line to "Bezahlt" if the plan counts both.
                if (lage.IstBuchhaltungFreigegeben && plan.Nutzt(EinkaufStationArt.BuchhaltungFreigegeben))
                    art = Weiter(art, EinkaufStationArt.BuchhaltungFreigegeben);
                if (lage.IstInBuchhaltungGebucht && plan.Nutzt(EinkaufStationArt.InBuchhaltungGebucht))
                    art = Weiter(art, EinkaufStationArt.InBuchhaltungGebucht);
                if (lage.IstBezahlt && plan.Nutzt(EinkaufStationArt.Bezahlt))
                    art = Weiter(art, EinkaufStationArt.Bezahlt);
            }
            // Abgeschlossen ergibt sich allein aus dem Status.
            if (lage.Status == EinkaufBestellStatus.Abgeschlossen) art = Weiter(art, EinkaufStationArt.Abgeschlossen);
            // The result may be a station the plan leaves out. Filtere keeps it in the list for
            // that reason.
            return art;
        }

        /// <summary>
        /// Every one of these tracking states counts as under way, including a failed delivery
        /// attempt and a delay.
        /// </summary>
        private static bool IstUnterwegs(ZustellLage lage) =>
            lage is ZustellLage.Unterwegs or ZustellLage.Geplant or ZustellLage.Morgen
                or ZustellLage.Heute or ZustellLage.Ueberfaellig;

        /// <summary>
        /// Never steps back: "a" stays if it is already at or past "mindestens". Example:
        /// Weiter(Gebucht, Zugestellt) gives Gebucht.
        /// </summary>
        private static EinkaufStationArt Weiter(EinkaufStationArt a, EinkaufStationArt mindestens) =>
            a >= mindestens ? a : mindestens;

        /// <summary>
        /// Der Abzweig neben der Hauptlinie: die Prüfung einer Abweichung, das Behalten der Ware
        /// oder der Weg der Retoure.
        /// </summary>
        private static List<EinkaufStation> BaueAbzweig(FortschrittLage lage)
        {
            // The branch stays empty when there is no deviation, nothing is kept and no return is
            // running.
            var stationen = new List<EinkaufStation>();

            // Eine Retourestation ist erledigt, sobald der nächste Stand erreicht ist,
            // sonst aktuell; was noch nicht erreicht ist, bleibt offen und neutral.
            void Fuege(EinkaufStationArt art, EinkaufRetoureStatus ab)
            {
                // This compares return states by their enum values, so the values must rise along
                // the return path.
                bool erreicht = lage.Retoure >= ab;
                // A station is done once the following return state is reached. The last station
                // has no follower, so "RetoureErledigt" stays current and green when reached.
                bool hinein = NaechsterStand(ab) is { } naechster && lage.Retoure >= naechster;
                stationen.Add(new EinkaufStation(art,
                    !erreicht ? StationZustand.Offen : hinein ? StationZustand.Erledigt : StationZustand.Aktuell,
                    !erreicht ? StationTon.Neutral
                        : art == EinkaufStationArt.RetoureErledigt ? StationTon.Gruen : StationTon.Akzent,
                    Schluessel(art)));
            }

            // Keeping the goods is decided from status, return state and credit together. The
            // return path is then not shown.
            bool ausgleich = EinkaufAusgleich.Bestimme(lage.Status, lage.Retoure,
                lage.GutschriftAm, lage.GutschriftBetrag) == EinkaufAusgleichArt.Behalten;
            if (lage.HatAbweichung)
            {
                // Entschieden ist die Abweichung, sobald eine Retoure läuft oder die Ware behalten wird.
                bool entschieden = lage.Retoure != EinkaufRetoureStatus.Keine || ausgleich;
                // The check stays current with a warning tone until a return has started or the
                // goods are kept.
                stationen.Add(new EinkaufStation(EinkaufStationArt.Pruefung,
                    entschieden ? StationZustand.Erledigt : StationZustand.Aktuell,
                    entschieden ? StationTon.Gruen : StationTon.Warnung,
                    Schluessel(EinkaufStationArt.Pruefung)));
            }
            // Keeping and returning exclude each other in the display. Keeping ends the branch
            // before any return station is added.
            if (ausgleich)
            {
                // Erledigt ist das Behalten erst, wenn das Geld da ist.
                bool geklaert = EinkaufAusgleich.GeldIstDa(lage.GutschriftAm);
                stationen.Add(new EinkaufStation(EinkaufStationArt.Behalten,
                    geklaert ? StationZustand.Erledigt : StationZustand.Aktuell,
                    geklaert ? StationTon.Gruen : StationTon.Akzent,
                    Schluessel(EinkaufStationArt.Behalten)));
                // Return stations are never added after "Behalten", even if a return state is set.
                return stationen;
            }
            // With no return there are no return stations. Only the check above may remain.
            if (lage.Retoure == EinkaufRetoureStatus.Keine) return stationen;

            // The three return stations always appear together, the unreached ones open and
            // neutral.
            Fuege(EinkaufStationArt.RetoureUnterwegs, EinkaufRetoureStatus.Angekuendigt);
            Fuege(EinkaufStationArt.RetoureBeimLieferanten, EinkaufRetoureStatus.BeimLieferanten);
            Fuege(EinkaufStationArt.RetoureErledigt, EinkaufRetoureStatus.Erledigt);
            return stationen;
        }

        /// <summary>Der nächste Stand auf dem Weg zurück – oder keiner am Ende.</summary>
        private static EinkaufRetoureStatus? NaechsterStand(EinkaufRetoureStatus stand) => stand switch
        {
            EinkaufRetoureStatus.Angekuendigt => EinkaufRetoureStatus.BeimLieferanten,
            EinkaufRetoureStatus.BeimLieferanten => EinkaufRetoureStatus.Erledigt,
            _ => null
        };

        /// <summary>
        /// Ein einzelner aktueller Punkt, wo die Bestellung keinen Weg hat. Storniert rot, sonst neutral.
        /// </summary>
        private static List<EinkaufStation> BaueOffen(EinkaufStationArt art) => new()
        {
            new EinkaufStation(art, StationZustand.Aktuell,
                art == EinkaufStationArt.Storniert ? StationTon.Rot : StationTon.Neutral,
                Schluessel(art))
        };

        /// <summary>
        /// Der Lokalisierungsschlüssel einer Station.
        /// </summary>
        private static string Schluessel(EinkaufStationArt art)
        {
            // Unknown values fall to the key for "Abgeschlossen".
            switch (art)
            {
                case EinkaufStationArt.Storniert: return "Purchasing.Station.Storniert";
                case EinkaufStationArt.Entwurf: return "Purchasing.Station.Entwurf";
                case EinkaufStationArt.Angefragt: return "Purchasing.Station.Angefragt";
                case EinkaufStationArt.Bestellt: return "Purchasing.Station.Bestellt";
                case EinkaufStationArt.InLieferung: return "Purchasing.Station.InLieferung";
                case EinkaufStationArt.Zugestellt: return "Purchasing.Station.Zugestellt";
                case EinkaufStationArt.Warenannahme: return "Purchasing.Station.Warenannahme";
                case EinkaufStationArt.Pruefung: return "Purchasing.Station.Pruefung";
                case EinkaufStationArt.Behalten: return "Purchasing.Station.Behalten";
                case EinkaufStationArt.RetoureUnterwegs: return "Purchasing.Station.RetoureUnterwegs";
                case EinkaufStationArt.RetoureBeimLieferanten: return "Purchasing.Station.RetoureBeimLieferanten";
                case EinkaufStationArt.RetoureErledigt: return "Purchasing.Station.RetoureErledigt";
                case EinkaufStationArt.BereitZumBuchen: return "Purchasing.Station.BereitZumBuchen";
                case EinkaufStationArt.Gebucht: return "Purchasing.Station.Gebucht";
                case EinkaufStationArt.RechnungDa: return "Purchasing.Station.RechnungDa";
                case EinkaufStationArt.BuchhaltungFreigegeben: return "Purchasing.Station.BuchhaltungFreigegeben";
                case EinkaufStationArt.Qualitaetspruefung: return "Purchasing.Station.Qualitaetspruefung";
                case EinkaufStationArt.InBuchhaltungGebucht: return "Purchasing.Station.InBuchhaltungGebucht";
                case EinkaufStationArt.Bezahlt: return "Purchasing.Station.Bezahlt";
                default: return "Purchasing.Station.Abgeschlossen";
            }
        }
    }
}
