using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Eine einzelne, fällige Periode einer Automatisierung — etwa „Monatsabschluss Juli 2026“.
    /// </summary>
    public sealed class FaelligeAutomatisierungPeriode
    {
        /// <summary>Die fällige Automatisierung.</summary>
        public DokumentAutomatisierung Automatisierung { get; init; }

        /// <summary>Stabiler Periodenschlüssel, vgl. <see cref="AutomatisierungZeitplanRechner.PeriodenSchluessel"/>.</summary>
        public string PeriodenSchluessel { get; init; } = "";

        /// <summary>Kalendertag, an dem diese Periode fällig wurde.</summary>
        public DateTime FaelligAm { get; init; }
    }

    /// <summary>
    /// Rein deterministische Berechnung von Fälligkeitsterminen für Dokument-Automatisierungen.
    /// Bewusst ohne Datenbank-, UI- und ViewModel-Abhängigkeiten, damit sie ohne Plattform und
    /// Emulator automatisiert testbar ist.
    /// </summary>
    public static class AutomatisierungZeitplanRechner
    {
        /// <summary>Schutzgrenze gegen endlose Schleifen bei kaputten Stammdaten.</summary>
        private const int MaxPeriodenSchleife = 600;

        /// <summary>
        /// Stabiler Schlüssel der Periode, in der <paramref name="faelligAm"/> liegt. Täglich ist
        /// datumsgenau; wöchentlich richtet sich nach der ISO-Woche, sodass zwei Fälligkeiten in
        /// derselben Woche denselben Schlüssel erzeugen.
        /// </summary>
        public static string PeriodenSchluessel(AutomatisierungIntervall intervall, DateTime faelligAm)
        {
            // Quarter key example: month 8 gives (8-1)/3+1 = 3, so "2026-Q3". Weekly uses the ISO
            // week-year, so 2024-12-30 yields "2025-W01". Unknown intervals fall back to the daily
            // key.
            return intervall switch
            {
                AutomatisierungIntervall.Taeglich
                    => faelligAm.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                AutomatisierungIntervall.Woechentlich
                    => $"{ISOWeek.GetYear(faelligAm)}-W{ISOWeek.GetWeekOfYear(faelligAm):00}",
                AutomatisierungIntervall.Monatlich
                    => faelligAm.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                AutomatisierungIntervall.Quartalsweise
                    => $"{faelligAm.Year}-Q{(faelligAm.Month - 1) / 3 + 1}",
                AutomatisierungIntervall.Jaehrlich
                    => faelligAm.Year.ToString(CultureInfo.InvariantCulture),
                _
                    => faelligAm.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            };
        }

        /// <summary>
        /// Berechnet den nächsten Fälligkeitstermin strikt nach <paramref name="nach"/> anhand des
        /// im Stamm hinterlegten Startdatums <paramref name="startAb"/>.
        /// </summary>
        /// <remarks>
        /// Monatlich/Quartalsweise/Jährlich behalten den ursprünglichen Monatstag (Startdatum).
        /// Existiert ein Monat nicht genug Tage (z. B. Startdatum 31. in einem 30-Tage-Monat), wird
        /// bis zum letzten Tag dieses Monats geklemmt statt in den Folgemonat überzulaufen.
        /// </remarks>
        public static DateTime NaechsteFaelligkeitNach(AutomatisierungIntervall intervall, DateTime startAb, DateTime nach)
        {
            // Times of day are dropped so every comparison is per calendar day.
            startAb = startAb.Date;
            nach = nach.Date;

            switch (intervall)
            {
                case AutomatisierungIntervall.Taeglich:
                    // Before the start the start date itself is due; after it, the following day.
                    return nach < startAb ? startAb : nach.AddDays(1);

                case AutomatisierungIntervall.Woechentlich:
                    {
                        if (nach < startAb) return startAb;
                        // Whole weeks since the start plus one keep the result strictly after
                        // nach. With a start on the 1st and nach on the 10th, 9/7 gives 1, plus 1
                        // is 2 weeks, so the 15th.
                        int schritte = (int)((nach - startAb).TotalDays / 7) + 1;
                        return startAb.AddDays(schritte * 7);
                    }

                default:
                    {
                        int monateProSchritt = intervall switch
                        {
                            AutomatisierungIntervall.Monatlich => 1,
                            AutomatisierungIntervall.Quartalsweise => 3,
                            AutomatisierungIntervall.Jaehrlich => 12,
                            _ => 1,
                        };

                        // Each date is computed from startAb rather than from the previous date,
                        // so a clamped day does not stick. Starting 31 Jan gives 28 Feb 2026, then
                        // 31 Mar.
                        for (int n = 0; n < MaxPeriodenSchleife; n++)
                        {
                            DateTime termin = MonatsTermin(startAb, n * monateProSchritt);
                            if (termin > nach) return termin;
                        }
                        // Only reached when 600 steps never pass nach: 50 years monthly, 150
                        // quarterly. It then steps from nach and ignores the start day.
                        return nach.AddMonths(monateProSchritt);
                    }
            }
        }

        private static DateTime MonatsTermin(DateTime startAb, int monateOffset)
        {
            // Stepping from the 1st means AddMonths never clamps the day. The start day is then
            // clamped to the target month's length.
            var ziel = new DateTime(startAb.Year, startAb.Month, 1).AddMonths(monateOffset);
            int tag = Math.Min(startAb.Day, DateTime.DaysInMonth(ziel.Year, ziel.Month));
            return new DateTime(ziel.Year, ziel.Month, tag);
        }

        /// <summary>
        /// Erste Fälligkeit ab der angegebenen Basis: ist das Startdatum noch nicht erreicht, gilt
        /// genau das Startdatum; sonst die nächste Fälligkeit strikt nach der Vortagsgrenze.
        /// </summary>
        public static DateTime ErsteFaelligkeit(AutomatisierungIntervall intervall, DateTime startAb, DateTime heute)
        {
            startAb = startAb.Date;
            heute = heute.Date;
            // Searching strictly after yesterday lets today itself be returned when today is a due
            // day.
            return startAb >= heute ? startAb : NaechsteFaelligkeitNach(intervall, startAb, heute.AddDays(-1));
        }

        /// <summary>
        /// Die nächsten <paramref name="anzahl"/> Fälligkeitstermine ab <paramref name="ab"/>,
        /// aufsteigend sortiert; <paramref name="endeAm"/> (falls gesetzt) begrenzt die Liste.
        /// </summary>
        public static List<DateTime> NaechsteTermine(AutomatisierungIntervall intervall, DateTime startAb, DateTime ab, DateTime? endeAm, int anzahl)
        {
            var ergebnis = new List<DateTime>();
            if (anzahl <= 0) return ergebnis;

            DateTime termin = ErsteFaelligkeit(intervall, startAb, ab);
            // Stops at anzahl dates, at endeAm (by date, inclusive), or after 600 steps.
            for (int i = 0; i < MaxPeriodenSchleife && ergebnis.Count < anzahl; i++)
            {
                if (endeAm.HasValue && termin > endeAm.Value.Date) break;
                ergebnis.Add(termin);
                termin = NaechsteFaelligkeitNach(intervall, startAb, termin);
            }
            return ergebnis;
        }

        /// <summary>
        /// Alle nicht erledigten Perioden bis einschließlich <paramref name="heute"/>, in
        /// chronologischer Reihenfolge.
        /// </summary>
        public static List<DateTime> OffenePerioden(
            DokumentAutomatisierung automatisierung,
            ISet<string> erledigteSchluessel,
            DateTime heute)
        {
            var ergebnis = new List<DateTime>();
            if (automatisierung == null || !automatisierung.Aktiv) return ergebnis;
            heute = heute.Date;

            // Walks from the stored next due date, not from startAb, so earlier periods are never
            // reported. Today is included.
            DateTime termin = automatisierung.NaechsteFaelligkeit.Date;
            for (int i = 0; i < MaxPeriodenSchleife && termin <= heute; termin = NaechsteFaelligkeitNach(automatisierung.IntervallEnum, automatisierung.StartAb, termin), i++)
            {
                // A due date on EndeAm is still included; later ones end the walk.
                if (automatisierung.EndeAm.HasValue && termin > automatisierung.EndeAm.Value.Date) break;

                string schluessel = PeriodenSchluessel(automatisierung.IntervallEnum, termin);
                // Done-ness is matched only by period key. For weekly, any run recorded in the
                // same ISO week closes the period.
                if (!erledigteSchluessel.Contains(schluessel))
                {
                    ergebnis.Add(termin);
                }
            }
            return ergebnis;
        }

        /// <summary>
        /// Berechnet alle fälligen Perioden über mehrere Automatisierungen hinweg anhand bereits
        /// gelesener Stammdaten und Laufeinträge — ohne Datenbank-/UI-Abhängigkeit. Bei
        /// Strenge-Folge-Automatisierungen wird nur die aktuellste offene Periode übergeben.
        /// </summary>
        public static List<FaelligeAutomatisierungPeriode> ErmittleFaellige(
            IEnumerable<DokumentAutomatisierung> automatisierungen,
            IEnumerable<DokumentAutomatisierungLauf> laeufe,
            DateTime heute)
        {
            // Done keys per automation id. Automations without any run get an empty set below.
            var erledigtJeAutomatisierung = laeufe
                .GroupBy(l => l.AutomatisierungId)
                .ToDictionary(g => g.Key, g => (ISet<string>)new HashSet<string>(g.Select(l => l.PeriodenSchluessel)));

            var faellige = new List<FaelligeAutomatisierungPeriode>();
            foreach (var automatisierung in automatisierungen)
            {
                if (!erledigtJeAutomatisierung.TryGetValue(automatisierung.Id, out var erledigt))
                {
                    erledigt = new HashSet<string>();
                }

                var offene = OffenePerioden(automatisierung, erledigt, heute);
                if (offene.Count == 0) continue;

                // Strenge Folge: nur die aktuellste offene Periode; lückenlos: jede offene Periode.
                var perioden = automatisierung.TypEnum == AutomatisierungTyp.StrengeFolge
                    ? new List<DateTime> { offene[^1] }
                    : offene;

                faellige.AddRange(perioden.Select(termin => new FaelligeAutomatisierungPeriode
                {
                    Automatisierung = automatisierung,
                    FaelligAm = termin,
                    PeriodenSchluessel = PeriodenSchluessel(automatisierung.IntervallEnum, termin),
                }));
            }

            // Sorted by due date across all automations. OrderBy is stable, so equal dates keep
            // their input order.
            return faellige.OrderBy(f => f.FaelligAm).ToList();
        }

        /// <summary>
        /// Fasst fällige Perioden je Automatisierung zusammen; Gruppen nach ältestem Termin,
        /// dann nach Titel sortiert.
        /// </summary>
        public static List<FaelligeAutomatisierungGruppe> GruppiereFaellige(IEnumerable<FaelligeAutomatisierungPeriode> faellige)
        {
            // A null input yields an empty list instead of throwing.
            if (faellige == null) return new List<FaelligeAutomatisierungGruppe>();

            return faellige
                .GroupBy(f => f.Automatisierung)
                .Select(g => new FaelligeAutomatisierungGruppe
                {
                    Automatisierung = g.Key,
                    Perioden = g.OrderBy(f => f.FaelligAm).ToList(),
                })
                .OrderBy(g => g.AeltesterTermin.FaelligAm)
                .ThenBy(g => g.Automatisierung.Titel, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Fälligkeit nach einer ausgeführten Aktion: die älteste noch offene Periode, sonst die
        /// künftige hinterlegte Fälligkeit, sonst die nächste Fälligkeit nach heute.
        /// </summary>
        public static DateTime FaelligkeitNachAktion(
            DokumentAutomatisierung automatisierung,
            ISet<string> erledigteSchluessel,
            DateTime heute)
        {
            var offene = OffenePerioden(automatisierung, erledigteSchluessel, heute);
            // The oldest open period comes first, so work resumes at the earliest gap.
            if (offene.Count > 0) return offene[0];

            // A stored due date already in the future is kept rather than recomputed.
            if (automatisierung.NaechsteFaelligkeit.Date > heute.Date) return automatisierung.NaechsteFaelligkeit.Date;

            // The result is strictly after today, so today itself is never returned here.
            return NaechsteFaelligkeitNach(automatisierung.IntervallEnum, automatisierung.StartAb, heute);
        }
    }
}
