using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Mahnwesen
{
    /// <summary>
    /// Berechnet die Zahlungsfrist eines Mahnschreibens aus der Tageszahl seiner Stufe.
    /// </summary>
    public static class MahnFrist
    {
        /// <summary>
        /// Frist einer alten Buchung ohne hinterlegte Tageszahl: die bisherige Zahlungsfrist des Systems.
        /// </summary>
        public const int StandardFristTage = 7;

        /// <summary>
        /// Liest eine gespeicherte Frist nur, wenn sie gesetzt ist und nicht auf dem Jahr 1 liegt;
        /// ein solcher Wert wie 1.1.0001 gilt als unbekannt.
        /// </summary>
        public static DateTime? Bekannt(MahnungModel zeile)
        {
            return Gueltig(zeile?.Zahlungsfrist);
        }

        /// <summary>
        /// Liefert immer die im Brief genannte Frist. Eine unvollständige alte Buchung fällt auf den
        /// gespeicherten Mahntag plus StandardFristTage zurück — ohne die Vermutung, die Mahnung sei unbefristet.
        /// </summary>
        public static DateTime Wirksam(MahnungModel zeile)
        {
            if (zeile == null) throw new ArgumentNullException(nameof(zeile));
            // A letter whose stored deadline is missing or in year 1 gets MahnDatum plus 7 days,
            // with the time dropped.
            return Bekannt(zeile) ?? Berechne(zeile.MahnDatum, StandardFristTage);
        }

        /// <summary>Arithmetik des Talvilia-Standardtextes, bevor das PDF seinen kulturellen Satz formatiert.</summary>
        public static DateTime Berechne(DateTime mahnDatum, int fristTage)
        {
            // Negative day counts are clamped to 0, so the deadline never falls before the letter
            // date. A date at 14:30 plus 14 days gives midnight 14 days later.
            return mahnDatum.Date.AddDays(Math.Max(0, fristTage));
        }

        /// <summary>
        /// Findet die Tageszahl der Ziel-Stufe. Unbekannte Stufen oder Stufen ohne Tageszahl fallen
        /// auf die Talvilia-Vorgabe zurück.
        /// </summary>
        public static int FristTageFuerStufe(int stufe, IEnumerable<MahnRegel> leiter)
        {
            var regel = leiter?.FirstOrDefault(r => r != null && r.Stufe == stufe);
            // A FristTage of zero or less also falls back to 7. If several rules share the stage,
            // the first one wins.
            return regel == null || regel.FristTage <= 0 ? StandardFristTage : regel.FristTage;
        }

        /// <summary>Die Frist endet am gemeldeten Tag; erst der folgende Kalendertag ist überschritten.</summary>
        public static bool IstAbgelaufen(DateTime frist, DateTime stichtag)
        {
            // Example: with a deadline on day D, a check on D is not expired and a check on D+1
            // is. Times of day are ignored.
            return stichtag.Date > frist.Date;
        }

        /// <summary>Die nächste Stufe ist ab dem Tag nach dem Fristende möglich.</summary>
        public static DateTime NaechsteStufeAb(DateTime frist)
        {
            return frist.Date.AddDays(1);
        }

        /// <summary>
        /// Maßgeblich ist die späteste gültige Frist. Neuere, aber kürzere Fristen dürfen den bisherigen
        /// Stichtag nicht abschwächen.
        /// </summary>
        public static DateTime? Spaeteste(IEnumerable<DateTime?> fristen)
        {
            DateTime? spaeteste = null;
            // A null sequence yields null. Missing and year-1 entries are skipped, so all-invalid
            // input also gives null.
            foreach (var frist in fristen ?? Enumerable.Empty<DateTime?>())
            {
                var gueltig = Gueltig(frist);
                if (!gueltig.HasValue) continue;
                if (!spaeteste.HasValue || gueltig.Value > spaeteste.Value)
                    spaeteste = gueltig;
            }
            return spaeteste;
        }

        /// <summary>Die späteste gültige Frist der verschickten Schreiben.</summary>
        public static DateTime? SpaetesteBekannte(IEnumerable<MahnungModel> verschickteSchreiben)
        {
            // Null letters contribute null and are skipped.
            return Spaeteste((verschickteSchreiben ?? Enumerable.Empty<MahnungModel>()).Select(z => z?.Zahlungsfrist));
        }

        /// <summary>Gibt das Datum ohne Uhrzeit zurück, oder null, wenn es fehlt oder auf dem Jahr 1 liegt.</summary>
        private static DateTime? Gueltig(DateTime? datum)
        {
            return datum.HasValue && datum.Value.Year > 1 ? datum.Value.Date : (DateTime?)null;
        }
    }
}
