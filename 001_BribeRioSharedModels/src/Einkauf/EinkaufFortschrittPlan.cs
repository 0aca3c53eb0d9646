using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Welche der Stationen zwischen BESTELLT und ABGESCHLOSSEN
    /// eine Einkaufsbestellung abfragt.
    /// </summary>
    public sealed class EinkaufFortschrittPlan
    {
        /// <summary>Ob die Station "In Lieferung" zählt.</summary>
        public bool InLieferung
        {
            // The goods-path stations are on by default. The quality check and the commercial
            // stations are off.
            get; set;
        } = true;

        /// <summary>Ob die Station "Zugestellt" zählt.</summary>
        public bool Zugestellt
        {
            get; set;
        } = true;

        /// <summary>Ob die Station "Warenannahme" zählt.</summary>
        public bool Warenannahme
        {
            get; set;
        } = true;

        /// <summary>Ob die Station "Bereit zum Buchen" zählt.</summary>
        public bool BereitZumBuchen
        {
            get; set;
        } = true;

        /// <summary>Ob die Station "Gebucht" zählt.</summary>
        public bool Gebucht
        {
            get; set;
        } = true;

        /// <summary>Ob die Qualitätsprüfung zählt.</summary>
        public bool Qualitaetspruefung
        {
            // Off by default: the quality check only shows when reached, or when a plan turns it
            // on.
            get; set;
        }

        /// <summary>Ob die Station "Rechnung da" zählt.</summary>
        public bool RechnungDa
        {
            // The commercial stations default to off. WieWeitArt also ignores their flags while
            // they are off, so they do not move the line.
            get; set;
        }

        /// <summary>Ob die Freigabe durch die Buchhaltung zählt.</summary>
        public bool BuchhaltungFreigegeben
        {
            get; set;
        }

        /// <summary>Ob die Verbuchung in der Buchhaltung zählt.</summary>
        public bool InBuchhaltungGebucht
        {
            get; set;
        }

        /// <summary>Ob die Bezahlung zählt.</summary>
        public bool Bezahlt
        {
            get; set;
        }

        /// <summary>Ob dieser Plan die Station zählt.
        ///
        /// Stationen ohne eigene Einstellung zählen immer.</summary>
        /// <param name="art">Die zu prüfende Station.</param>
        public bool Nutzt(EinkaufStationArt art) => art switch
        {
            EinkaufStationArt.InLieferung => InLieferung,
            EinkaufStationArt.Zugestellt => Zugestellt,
            EinkaufStationArt.Warenannahme => Warenannahme,
            EinkaufStationArt.BereitZumBuchen => BereitZumBuchen,
            EinkaufStationArt.Gebucht => Gebucht,
            EinkaufStationArt.Qualitaetspruefung => Qualitaetspruefung,
            EinkaufStationArt.RechnungDa => RechnungDa,
            EinkaufStationArt.InBuchhaltungGebucht => InBuchhaltungGebucht,
            EinkaufStationArt.BuchhaltungFreigegeben => BuchhaltungFreigegeben,
            EinkaufStationArt.Bezahlt => Bezahlt,
            _ => true
        };

        /// <summary>Nimmt die Stationen, die dieser Plan nicht zählt, von der
        /// Liste.
        ///
        /// Die erreichte Station bleibt immer stehen. Bliebe gar nichts übrig,
        /// kommt die Liste unverändert zurück.</summary>
        /// <param name="arten">Die Stationen der Bestellung, nach dem Weg.</param>
        /// <param name="erreicht">Die Station, auf der die Bestellung ist.</param>
        public IReadOnlyList<EinkaufStationArt> Filtere(IReadOnlyList<EinkaufStationArt> arten,
            EinkaufStationArt erreicht)
        {
            // Null or empty input gives an empty list rather than the input.
            if (arten == null || arten.Count == 0) return System.Array.Empty<EinkaufStationArt>();
            // Stations without their own setting, such as "Bestellt" or "Abgeschlossen", always
            // pass because Nutzt returns true for them.
            var gefiltert = arten.Where(a => Nutzt(a) || a == erreicht).ToList();
            // If every station were removed, the unfiltered list comes back instead, so the line
            // is never empty.
            return gefiltert.Count > 0 ? gefiltert : arten;
        }

        /// <summary>Eine Kopie mit denselben Einstellungen.
        /// </summary>
        public EinkaufFortschrittPlan Kopie() => new EinkaufFortschrittPlan
        {
            InLieferung = InLieferung,
            Zugestellt = Zugestellt,
            Warenannahme = Warenannahme,
            BereitZumBuchen = BereitZumBuchen,
            Gebucht = Gebucht,
            Qualitaetspruefung = Qualitaetspruefung,
            RechnungDa = RechnungDa,
            InBuchhaltungGebucht = InBuchhaltungGebucht,
            BuchhaltungFreigegeben = BuchhaltungFreigegeben,
            Bezahlt = Bezahlt,
        };

        /// <summary>Schaltet eine Station ein oder aus. Stationen ohne eigene
        /// Einstellung bleiben unberührt.
        /// </summary>
        public void Setze(EinkaufStationArt art, bool an)
        {
            // Stations without their own flag are ignored without error, which matches Nutzt
            // treating them as always counted.
            switch (art)
            {
                case EinkaufStationArt.InLieferung: InLieferung = an; break;
                case EinkaufStationArt.Zugestellt: Zugestellt = an; break;
                case EinkaufStationArt.Warenannahme: Warenannahme = an; break;
                case EinkaufStationArt.BereitZumBuchen: BereitZumBuchen = an; break;
                case EinkaufStationArt.Gebucht: Gebucht = an; break;
                case EinkaufStationArt.Qualitaetspruefung: Qualitaetspruefung = an; break;
                case EinkaufStationArt.RechnungDa: RechnungDa = an; break;
                case EinkaufStationArt.InBuchhaltungGebucht: InBuchhaltungGebucht = an; break;
                case EinkaufStationArt.BuchhaltungFreigegeben: BuchhaltungFreigegeben = an; break;
                case EinkaufStationArt.Bezahlt: Bezahlt = an; break;
            }
        }

        /// <summary>Die wählbaren Stationen des Warenwegs.</summary>
        public static IReadOnlyList<EinkaufStationArt> WaehlbarWare { get; } = new[]
        {
            EinkaufStationArt.InLieferung,
            EinkaufStationArt.Zugestellt,
            EinkaufStationArt.Warenannahme,
            EinkaufStationArt.Qualitaetspruefung,
            EinkaufStationArt.BereitZumBuchen,
            EinkaufStationArt.Gebucht
        };

        /// <summary>Die wählbaren kaufmännischen Stationen.</summary>
        public static IReadOnlyList<EinkaufStationArt> WaehlbarKaufmaennisch { get; } = new[]
        {
            EinkaufStationArt.RechnungDa,
            EinkaufStationArt.BuchhaltungFreigegeben,
            EinkaufStationArt.InBuchhaltungGebucht,
            EinkaufStationArt.Bezahlt
        };

        /// <summary>Alle wählbaren Stationen – erst der Weg der Ware, dann der des Geldes.</summary>
        public static IReadOnlyList<EinkaufStationArt> Waehlbar { get; } =
            WaehlbarWare.Concat(WaehlbarKaufmaennisch).ToArray();

        /// <summary>
        /// Die Vorgabe: der Weg der Ware zählt, die Qualitätsprüfung und die kaufmännischen
        /// Stationen nicht.
        /// </summary>
        public static EinkaufFortschrittPlan Standard { get; } = new EinkaufFortschrittPlan();
    }
}
