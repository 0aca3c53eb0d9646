using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Reklamationen
{
    /// <summary>
    /// Eigene Regeln des Fall-Moduls: offen, nächste Frist, überfällig, Tage ohne Kontakt
    /// und Kurz-Zusammenfassung.
    /// </summary>
    public static class FallRegeln
    {
        /// <summary>Noch in Bearbeitung, also nicht in einem der beiden Endstände.</summary>
        public static bool IstOffen(Reklamation? fall) =>
            fall is not null && !fall.IstBeendet;

        /// <summary>
        /// Die früheste Frist über Fälligkeit, Wiedervorlage und offene Zusagen eines Falls.
        /// </summary>
        public static DateTime? NaechsteFrist(
            Reklamation fall,
            IEnumerable<ReklamationKontakt>? kontakte)
        {
            // Deadlines without a value are never added. An empty list therefore means no deadline
            // rather than a minimum of default.
            List<DateTime> felder = OffeneFristen(fall, kontakte).ToList();
            return felder.Count == 0 ? null : felder.Min();
        }

        private static IEnumerable<DateTime> OffeneFristen(Reklamation fall, IEnumerable<ReklamationKontakt>? kontakte)
        {
            // A null case yields no deadlines, so NaechsteFrist returns null instead of throwing.
            if (fall == null) yield break;
            if (fall.FaelligAmUtc.HasValue) yield return fall.FaelligAmUtc.Value;
            if (fall.WiedervorlageAmUtc.HasValue) yield return fall.WiedervorlageAmUtc.Value;
            // A promise counts only while still open and dated. Kept promises no longer affect the
            // next deadline.
            foreach (ReklamationKontakt k in kontakte ?? Enumerable.Empty<ReklamationKontakt>())
                if (k != null && k.ZusageBisUtc.HasValue && k.HatOffeneZusage)
                    yield return k.ZusageBisUtc.Value;
        }

        /// <summary>Ein offener Fall, dessen nächste Frist vor <paramref name="jetztUtc"/> liegt.</summary>
        public static bool IstUeberfaellig(
            Reklamation fall,
            IEnumerable<ReklamationKontakt>? kontakte,
            DateTime jetztUtc)
        {
            // Ended cases are never overdue, even with old deadlines still set.
            if (!IstOffen(fall)) return false;
            DateTime? naechste = NaechsteFrist(fall, kontakte);
            return naechste.HasValue && naechste.Value < jetztUtc;
        }

        /// <summary>Tage seit dem letzten aufgezeichneten Kontakt — <c>null</c>, wenn noch keiner im Verlauf steht.</summary>
        public static int? TageOhneKontakt(IEnumerable<ReklamationKontakt>? kontakte, DateTime jetztUtc)
        {
            List<DateTime> datums = (kontakte ?? Enumerable.Empty<ReklamationKontakt>())
                .Where(k => k != null)
                .Select(k => k.KontaktAmUtc)
                .ToList();
            if (datums.Count == 0) return null;
            double tage = jetztUtc.Subtract(datums.Max()).TotalDays;
            // Contact dates in the future clamp to 0. Otherwise whole days round down, so 2.9 days
            // gives 2.
            return tage < 0 ? 0 : (int)Math.Floor(tage);
        }

        /// <summary>
        /// Kurz-Zusammenfassung: Nummer, Status und bei offenen Fällen die nächste Frist.
        /// </summary>
        public static string Zusammenfassung(
            Reklamation? fall,
            IEnumerable<ReklamationKontakt>? kontakte,
            DateTime jetztUtc)
        {
            if (fall == null) return string.Empty;

            var teile = new List<string>();
            if (!string.IsNullOrWhiteSpace(fall.ReklamationsNr)) teile.Add(fall.ReklamationsNr);
            // The status always appears, while the number is left out when blank.
            teile.Add(EnumHelper.GetDescriptionFromValue(fall.Status));

            DateTime? naechste = NaechsteFrist(fall, kontakte);
            // The deadline is shown for open cases only. The dates are converted to local time so
            // they match the display day.
            if (naechste.HasValue && IstOffen(fall))
                teile.Add(naechste.Value < jetztUtc
                    ? $"überfällig seit {naechste.Value.ToLocalTime():dd.MM.yyyy}"
                    : $"Frist {naechste.Value.ToLocalTime():dd.MM.yyyy}");

            // An example output is "R-1 · <status> · Frist 05.03.2025".
            return string.Join(" · ", teile);
        }
    }
}
