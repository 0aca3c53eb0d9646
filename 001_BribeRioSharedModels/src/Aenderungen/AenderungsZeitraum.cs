using System;

namespace BribeRio.SharedModels.Aenderungen
{
    /// <summary>
    /// Die Zeiträume, die das Änderungen-Fenster kennt, in der Ortszeit des Benutzers.
    ///
    /// Bewusst über die Ortszeit, nicht über UTC und nicht über die des Servers: ein
    /// Mitarbeiter im Ausland sieht, was auf seinem Rechner gestern war. Für den
    /// Vergleich mit UTC-Zeitpunkten wird hier nach UTC gewandelt.
    /// </summary>
    public sealed record AenderungsZeitraum(
        DateTime VonLokal,
        DateTime BisLokal)
    {
        public static AenderungsZeitraum Fuer(AenderungsZeitraumArt art, DateTime jetztLokal)
        {
            var heute = jetztLokal.Date;
            // Every range ends exclusively at a midnight. With today the 10th, SiebenTage runs
            // from the 4th to the 11th, seven days including today; unknown kinds give today only.
            return art switch
            {
                AenderungsZeitraumArt.Gestern => new(heute.AddDays(-1), heute),
                AenderungsZeitraumArt.SiebenTage => new(heute.AddDays(-6), heute.AddDays(1)),
                AenderungsZeitraumArt.DreissigTage => new(heute.AddDays(-29), heute.AddDays(1)),
                AenderungsZeitraumArt.DieserMonat => new(new DateTime(heute.Year, heute.Month, 1), heute.AddDays(1)),
                _ => new(heute, heute.AddDays(1))
            };
        }

        /// <summary>Untergrenze einschliesslich, Obergrenze ausschliesslich.</summary>
        public DateTime VonUtc(TimeZoneInfo zone = null) => AlsUtc(VonLokal, zone);
        public DateTime BisUtc(TimeZoneInfo zone = null) => AlsUtc(BisLokal, zone);

        public bool Enthaelt(DateTime zeitpunktUtc, TimeZoneInfo zone = null)
            => zeitpunktUtc >= VonUtc(zone) && zeitpunktUtc < BisUtc(zone);

        /// <summary>
        /// Kind is reset to Unspecified because the conversion rejects a Local or Utc kind that
        /// does not fit the zone; no zone means the machine's local one.
        /// </summary>
        private static DateTime AlsUtc(DateTime lokal, TimeZoneInfo zone)
            => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(lokal, DateTimeKind.Unspecified), zone ?? TimeZoneInfo.Local);
    }
}
