/*
 * Rates how much the offer stock at one eBay market position changes, based on when each offer was
 * first and last seen. Berechne turns the observations into counts and an observation window.
 * Stufe then compares weekly turnover with the active stock to pick high, medium or low. It
 * returns unknown before seven days of history, or when there are no active or new offers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Ebay
{
    /// <summary>
    /// Wie stark sich der Angebotsbestand einer eBay-Markt-Position verändert.
    /// </summary>
    public sealed class EbayMarktaktivitaet
    {
        /// <summary>Mindestbeobachtungszeit, bevor überhaupt eine Aussage entsteht.</summary>
        public const double MindestBeobachtungTage = 7;

        public int AktiveAngebote { get; init; }
        public int NeueAngebote { get; init; }
        public int VerschwundeneAngebote { get; init; }
        public double? MittlereSichtbarkeitTage { get; init; }
        public double BeobachtungsfensterTage { get; init; }

        /// <summary>
        /// Unbekannt, solange noch keine aussagekräftige Beobachtung vorliegt.
        /// </summary>
        public EbayAktivitaetsStufe Stufe
        {
            get
            {
                // The window runs from the earliest first sighting, so a position under seven days
                // old is always unknown.
                if (BeobachtungsfensterTage < MindestBeobachtungTage)
                    return EbayAktivitaetsStufe.Unbekannt;

                // Ohne aktive und neue Angebote keine Aussage.
                if (AktiveAngebote == 0 && NeueAngebote == 0)
                    return EbayAktivitaetsStufe.Unbekannt;

                var wochen = Math.Max(1.0, BeobachtungsfensterTage / 7.0);

                // Wechsel je Woche im Verhältnis zum Bestand.
                var wechsel = (NeueAngebote + VerschwundeneAngebote) / wochen;
                var bestand = Math.Max(1, AktiveAngebote);
                // For example, a 14-day window gives 2 weeks. With 3 new and 3 disappeared offers
                // that is 3 changes per week. Against 10 active offers this is 0.3, which is
                // Mittel; 5 or more changes per week would be Hoch.
                var relativ = wechsel / bestand;
                if (relativ >= 0.5) return EbayAktivitaetsStufe.Hoch;
                if (relativ >= 0.15) return EbayAktivitaetsStufe.Mittel;
                return EbayAktivitaetsStufe.Niedrig;
            }
        }

        public string StufeText => Stufe switch
        {
            EbayAktivitaetsStufe.Hoch => "hoch",
            EbayAktivitaetsStufe.Mittel => "mittel",
            EbayAktivitaetsStufe.Niedrig => "niedrig",
            _ => "noch nicht beurteilbar",
        };

        public string KurzText => Stufe == EbayAktivitaetsStufe.Unbekannt
            ? $"Marktaktivität noch nicht beurteilbar ({BeobachtungsfensterTage:N0} Tage Historie)"
            : $"Marktaktivität {StufeText} · {AktiveAngebote} aktiv, {NeueAngebote} neu, "
              + $"{VerschwundeneAngebote} verschwunden in {BeobachtungsfensterTage:N0} Tagen";

        /// <summary>
        /// A shared instance with every value zero. Its window of 0 days makes Stufe unknown.
        /// </summary>
        public static readonly EbayMarktaktivitaet Unbekannt = new();

        /// <summary>
        /// Beobachtungszeitraum und Status eines einzelnen Angebots.
        /// </summary>
        public readonly record struct Beobachtung(DateTime ErstGesehen, DateTime ZuletztGesehen, bool Aktiv);

        /// <summary>Rechnet aus den Beobachtungen aller Angebote einer Position.</summary>
        public static EbayMarktaktivitaet Berechne(
            IEnumerable<Beobachtung> angebote, DateTime jetzt)
        {
            // A null or empty input returns the shared Unbekannt instance instead of a new object.
            var liste = angebote?.ToList() ?? new List<Beobachtung>();
            if (liste.Count == 0) return Unbekannt;

            var erstesAuftreten = liste.Min(a => a.ErstGesehen);
            // Clamped to zero so that a jetzt before the earliest sighting cannot produce a
            // negative window.
            var fenster = Math.Max(0, (jetzt - erstesAuftreten).TotalDays);

            var verschwunden = liste.Where(a => !a.Aktiv).ToList();
            // The mean is taken over inactive offers only and rounded to one decimal. It is null
            // when no offer has disappeared.
            double? mittlereSichtbarkeit = verschwunden.Count > 0
                ? Math.Round(verschwunden.Average(a => (a.ZuletztGesehen - a.ErstGesehen).TotalDays), 1)
                : null;

            // An offer counts as new if it was first seen within max(7, window/2) days, whether
            // still active or not. For example, a 30-day window counts offers first seen in the
            // last 15 days.
            return new EbayMarktaktivitaet
            {
                AktiveAngebote = liste.Count(a => a.Aktiv),
                NeueAngebote = liste.Count(
                    a => (jetzt - a.ErstGesehen).TotalDays <= Math.Max(MindestBeobachtungTage, fenster / 2.0)),
                VerschwundeneAngebote = verschwunden.Count,
                MittlereSichtbarkeitTage = mittlereSichtbarkeit,
                BeobachtungsfensterTage = Math.Round(fenster, 1),
            };
        }
    }
}
