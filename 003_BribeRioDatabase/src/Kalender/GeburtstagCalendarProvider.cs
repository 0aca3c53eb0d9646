/*
 * Turns birthday entries into all-day virtual calendar events, one per entry for each year of the
 * requested window whose date falls inside it. The Team and Kunden factories create the only two
 * variants, which differ in key, display name and permission; the Kunden key also enables the
 * customer filter and sets KundeName. GetEventsAsync gets its entries from EintraegeAsync, which
 * calls the loader only when the cache is empty, older than Haltbarkeit, or newer than the current
 * clock, and otherwise returns the cached list. AusFreitext is a separate static step that builds
 * such entries from free text and does not touch the cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Kalender;

namespace BribeRio.Database.Kalender
{
    /// <summary>
    /// Geburtstags-Termine fürs Kalender-Raster – virtuelle Einträge, ganztägig, in jedem Jahr des
    /// abgefragten Zeitraums. Zwei Quell-Arten: Team (Mitarbeiter) und Kunden (Kontaktpersonen des
    /// Kunden). Die Daten kommen über den Loader und werden <see cref="Haltbarkeit"/> lang
    /// zwischengespeichert (<see cref="Vergessen"/> verwirft den Zwischenspeicher).
    /// </summary>
    public sealed class GeburtstagCalendarProvider : ICalendarEventProvider
    {
        /// <summary>
        /// Besides naming the provider, these keys prefix every EventKey, and GetEventsAsync
        /// compares against KeyKunden to switch on the customer-specific behaviour.
        /// </summary>
        public const string KeyTeam = "geburtstage-team";
        public const string KeyKunden = "geburtstage-kunden";

        /// <summary>Haltbarkeit des Zwischenspeichers der geladenen Einträge.</summary>
        public static readonly TimeSpan Haltbarkeit = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Called only from EintraegeAsync, and only when the cached list must be refreshed.
        /// </summary>
        private readonly Func<Task<IReadOnlyList<GeburtstagEintrag>>> _laden;
        /// <summary>
        /// Supplies the time used for the cache age check; when none is given it falls back to
        /// DateTime.Now.
        /// </summary>
        private readonly Func<DateTime> _jetzt;

        /// <summary>
        /// A null value means the next EintraegeAsync call must load; Vergessen resets it to null.
        /// </summary>
        private IReadOnlyList<GeburtstagEintrag> _zwischenspeicher;
        /// <summary>
        /// Read only when the cache is not null, so its default value before the first load never
        /// matters.
        /// </summary>
        private DateTime _geladenAm;

        /// <summary>
        /// Private, so instances come only from Team or Kunden, which keeps key and permission
        /// paired.
        /// </summary>
        private GeburtstagCalendarProvider(
            string key,
            string name,
            string recht,
            Func<Task<IReadOnlyList<GeburtstagEintrag>>> laden,
            Func<DateTime> jetzt)
        {
            ProviderKey = key;
            AnzeigeName = name;
            RequiredPermission = recht;
            _laden = laden ?? throw new ArgumentNullException(nameof(laden));
            _jetzt = jetzt ?? (() => DateTime.Now);
        }

        /// <summary>Team-Geburtstage; Permission Hr.View.</summary>
        public static GeburtstagCalendarProvider Team(
            Func<Task<IReadOnlyList<GeburtstagEintrag>>> laden,
            Func<DateTime> jetzt = null,
            string name = "Geburtstage Team")
            => new GeburtstagCalendarProvider(KeyTeam, name, "Hr.View", laden, jetzt);

        /// <summary>Kunden-Geburtstage (Kontaktpersonen); Permission
        /// Kunden.View.</summary>
        public static GeburtstagCalendarProvider Kunden(
            Func<Task<IReadOnlyList<GeburtstagEintrag>>> laden,
            Func<DateTime> jetzt = null,
            string name = "Geburtstage Kunden")
            => new GeburtstagCalendarProvider(KeyKunden, name, "Kunden.View", laden, jetzt);

        public string ProviderKey { get; }
        public string AnzeigeName { get; }
        public string RequiredPermission { get; }

        /// <summary>Verwirft den Zwischenspeicher; der nächste Abruf lädt neu.</summary>
        public void Vergessen()
            => _zwischenspeicher = null;

        /// <summary>Die (ggf. frisch geladenen) Quell-Einträge; neu geladen wird nach Ablauf der
        /// Haltbarkeit oder wenn die Uhr zurückgestellt wurde.</summary>
        public async Task<IReadOnlyList<GeburtstagEintrag>> EintraegeAsync()
        {
            DateTime jetzt = _jetzt();
            // Reloads on strict excess: loaded at 10:00, a call at exactly 10:10 still uses the
            // cache, while 10:10:01 reloads; a clock set back to 9:59 also reloads.
            if (_zwischenspeicher == null || jetzt - _geladenAm > Haltbarkeit || jetzt < _geladenAm)
            {
                // If the loader throws, neither field is assigned, so the old cache and load time
                // stay as they were.
                _zwischenspeicher = await _laden();
                _geladenAm = jetzt;
            }

            return _zwischenspeicher;
        }

        public async Task<IReadOnlyList<CalendarEventModel>> GetEventsAsync(
            DateTime von,
            DateTime bis,
            KalenderFilter filter,
            CancellationToken ct)
        {
            // Loading happens before the range check and before the cancellation check, so even an
            // empty window can trigger a reload.
            IReadOnlyList<GeburtstagEintrag> eintraege = await EintraegeAsync();
            ct.ThrowIfCancellationRequested();

            var treffer = new List<CalendarEventModel>();
            // An empty or reversed window yields an empty list without examining any entry.
            if (bis <= von)
            {
                return treffer;
            }

            bool kunden = ProviderKey == KeyKunden;
            foreach (GeburtstagEintrag e in eintraege)
            {
                // Kundenfilter: nur Kunden-Geburtstage tragen eine KundeId
                if (filter.KundeId != null && (!kunden || e.KundeId != filter.KundeId))
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(filter.Suchtext)
                    && !e.Name.Contains(filter.Suchtext, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only the lower bound of Tag is checked here; larger day values are passed to
                // TagImJahr unchanged.
                if (e.Monat < 1 || e.Monat > 12 || e.Tag < 1)
                {
                    continue;
                }

                // Each calendar year touched by the window is tried: for a window running from
                // December into January, an early-January birthday falls before von in the first
                // year and is skipped, but lands inside in the second.
                for (int jahr = von.Year; jahr <= bis.Year; jahr++)
                {
                    DateTime tag = KalenderGeburtstag.TagImJahr(jahr, e.Monat, e.Tag);
                    // The lower bound is von's date, so a birthday on von's day is included even
                    // if von has a time part; bis is exclusive as given, so a bis at midnight
                    // excludes that day.
                    if (tag < von.Date || tag >= bis)
                    {
                        continue;
                    }

                    // Adding the year to the EventKey keeps the yearly repetitions of one entry
                    // distinct; Ende is the last second of the day.
                    treffer.Add(new CalendarEventModel
                    {
                        EventKey = ProviderKey + ":" + e.Id.ToString(CultureInfo.InvariantCulture) + ":" + jahr.ToString(CultureInfo.InvariantCulture),
                        Typ = CalendarEventTyp.Geburtstag,
                        ProviderKey = ProviderKey,
                        IstVirtuell = true,
                        Titel = e.Name,
                        Start = tag,
                        Ende = tag.AddDays(1).AddSeconds(-1),
                        Ganztaegig = true,
                        FarbeHex = "#DB2777",   // Rosa
                        IconKind = "CakeVariantOutline",
                        Status = CalendarEventStatus.Bestaetigt,
                        KundeId = e.KundeId,
                        KundeName = kunden ? e.Name : "",
                        QuellId = e.Id
                    });
                }
            }

            return treffer;
        }

        #region Freitext-Parser (ohne Datenbank → Unit-testbar)

        /// <summary>Freitext-Quellen (Id, gezeigter Name, Freitext, optionale KundeId) → Geburtstags-
        /// Einträge; Quellen ohne Namen oder mit nicht lesbarem Freitext werden still übersprungen.</summary>
        public static List<GeburtstagEintrag> AusFreitext(
            IEnumerable<(int Id, string Name, string Freitext, int? KundeId)> quellen,
            DateTime heute)
        {
            var ergebnis = new List<GeburtstagEintrag>();
            foreach ((int id, string name, string freitext, int? kundeId) in quellen)
            {
                // Sources with a blank name are dropped before parsing; the kept name is trimmed.
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // Only entries whose free text TryLies accepts are added; the rest are skipped
                // without error.
                if (KalenderGeburtstag.TryLies(freitext, heute, out int monat, out int tag, out int? jahr))
                {
                    ergebnis.Add(new GeburtstagEintrag(id, name.Trim(), monat, tag, kundeId));
                }
            }

            return ergebnis;
        }

        #endregion
    }
}
