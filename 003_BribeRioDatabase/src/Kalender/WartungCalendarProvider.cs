/*
 * Mirrors maintenance tasks into the calendar. On every call it loads all tasks through the
 * injected loader and keeps those in an active status whose next date falls in the window. Each
 * one becomes an all-day virtual event titled "Wartung: …", with a status relative to today's
 * date. Of the filter, only the search text is applied.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Kalender;

namespace BribeRio.Database.Kalender
{
    /// <summary>
    /// Spiegelt offene Wartungsaufgaben mit ihrem nächsten Termin als
    /// ganztägige, virtuelle Einträge in den Kalender.
    /// </summary>
    public sealed class WartungCalendarProvider : ICalendarEventProvider
    {
        public const string Key = "wartung";

        /// <summary>
        /// Tasks in any other status never appear in the calendar.
        /// </summary>
        private static readonly HashSet<WartungStatus> RelevanteStati = new()
        {
            WartungStatus.Geplant,
            WartungStatus.Faellig,
            WartungStatus.Ueberfaellig,
            WartungStatus.InDurchfuehrung
        };

        private readonly Func<Task<ObservableCollection<Wartungsaufgabe>>> _wartungLoader;
        /// <summary>
        /// Injectable clock for the due-status calculation; defaults to DateTime.Today.
        /// </summary>
        private readonly Func<DateTime> _heute;

        public WartungCalendarProvider(
            Func<Task<ObservableCollection<Wartungsaufgabe>>> wartungLoader,
            Func<DateTime>? heute = null)
        {
            _wartungLoader = wartungLoader ?? throw new ArgumentNullException(nameof(wartungLoader));
            _heute = heute ?? (() => DateTime.Today);
        }

        public string ProviderKey => Key;
        public string AnzeigeName => "Wartung";
        public string RequiredPermission => "Maschinen.View";

        public async Task<IReadOnlyList<CalendarEventModel>> GetEventsAsync(
            DateTime von, DateTime bis, KalenderFilter filter, CancellationToken ct)
        {
            var liste = await _wartungLoader();
            ct.ThrowIfCancellationRequested();

            var ergebnis = new List<CalendarEventModel>();
            foreach (var w in liste)
            {
                if (!RelevanteStati.Contains(w.Status)) continue;
                if (w.NaechsterTermin is not { } termin) continue;
                var day = termin.Date;
                // Compares whole days, so both ends are inclusive and the time parts of von and
                // bis are ignored.
                if (day < von.Date || day > bis.Date) continue;

                var titel = $"Wartung: {w.Titel}";
                // Suche matcht den Anzeige-Titel.
                if (!string.IsNullOrWhiteSpace(filter.Suchtext) &&
                    !titel.Contains(filter.Suchtext, StringComparison.OrdinalIgnoreCase)) continue;

                ergebnis.Add(new CalendarEventModel
                {
                    EventKey = $"wartung:{w.Id}",
                    Typ = CalendarEventTyp.Wartung,
                    ProviderKey = Key,
                    IstVirtuell = true,
                    Titel = titel,
                    Start = day,
                    Ende = day.AddDays(1).AddSeconds(-1),
                    Ganztaegig = true,
                    FarbeHex = "#9A6324",
                    IconKind = "Wrench",
                    Status = day < _heute().Date ? CalendarEventStatus.Ueberfaellig
                           : day == _heute().Date ? CalendarEventStatus.FaelligHeute
                                                  : CalendarEventStatus.Anstehend,
                    KundeId = null,
                    DokumentId = null
                });
            }
            return ergebnis;
        }
    }
}
