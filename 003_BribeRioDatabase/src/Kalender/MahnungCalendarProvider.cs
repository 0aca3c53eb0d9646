/*
 * Builds all-day calendar events for dunning deadlines, with at most one per dunning chain. Every
 * call loads all dunning records through the loader, drops null records, and groups them by a
 * chain key: the document id when it is positive, otherwise the trimmed invoice number plus the
 * customer id. A chain whose notes contain a dunning-stop mark is dropped, and from the rest the
 * newest unpaid record is chosen and used only if its status is Offen. MahnFrist supplies the
 * effective deadline and whether it has passed. Passed deadlines are shown even outside the
 * window, and the search text is matched against the finished title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Kalender;
using BribeRio.SharedModels.Mahnwesen;

namespace BribeRio.Database.Kalender
{
    /// <summary>
    /// Provider für Mahnungen als virtuelle Kalender-Termine: je Vorgang erscheint die aktuelle offene
    /// Mahnung an ihrem Fristtag (ProviderKey "mahnungen", EventKey "mahnung:{id}"). Die Frist liefert
    /// <see cref="MahnFrist.Wirksam"/>; abgelaufene Fristen erscheinen auch außerhalb des Zeitraums.
    /// Vorgänge mit Mahnstopp-Vermerk entfallen.
    /// </summary>
    public sealed class MahnungCalendarProvider : ICalendarEventProvider
    {
        /// <summary>
        /// Set as ProviderKey on every event this provider emits.
        /// </summary>
        public const string Key = "mahnungen";

        /// <summary>
        /// The colour depends only on whether the deadline has passed, not on the event status.
        /// </summary>
        private const string FarbeUeberfaellig = "#A6271C"; // gedämpftes Rot
        private const string FarbeOffen = "#B5650E";        // Ocker

        /// <summary>
        /// Called on every GetEventsAsync call, as there is no cache; a null result is treated as
        /// an empty collection.
        /// </summary>
        private readonly Func<Task<System.Collections.ObjectModel.ObservableCollection<MahnungModel>>> _mahnungenLoader;
        private readonly Func<DateTime> _heute;

        public MahnungCalendarProvider(
            Func<Task<System.Collections.ObjectModel.ObservableCollection<MahnungModel>>> mahnungenLoader,
            Func<DateTime> heute = null)
        {
            _mahnungenLoader = mahnungenLoader ?? throw new ArgumentNullException(nameof(mahnungenLoader));
            // Read once per call, so all events of one call are judged against the same day.
            _heute = heute ?? (() => DateTime.Today);
        }

        public string ProviderKey => Key;
        public string AnzeigeName => "Mahnungen";
        public string RequiredPermission => "Buchhaltung.View";

        public async Task<IReadOnlyList<CalendarEventModel>> GetEventsAsync(
            DateTime von, DateTime bis, KalenderFilter filter, CancellationToken ct)
        {
            System.Collections.ObjectModel.ObservableCollection<MahnungModel> alle =
                await _mahnungenLoader();
            // Cancellation is checked only once, after loading, and not during the loop.
            ct.ThrowIfCancellationRequested();

            DateTime heute = _heute().Date;
            var events = new List<CalendarEventModel>();
            foreach (IGrouping<string, MahnungModel> vorgang in (alle ?? new System.Collections.ObjectModel.ObservableCollection<MahnungModel>())
                     .Where(m => m != null).GroupBy(Vorgang))
            {
                // ein Vorgang mit Mahnstopp entfällt ganz
                if (vorgang.Any(IstMahnstopp)) continue;
                // je Vorgang die AKTUELLE Mahnung: jüngstes Mahndatum, dann höchste Stufe
                MahnungModel m = vorgang.Where(x => x.Status != MahnStatus.Bezahlt)
                    .OrderByDescending(x => x.MahnDatum.Date)
                    .ThenByDescending(x => x.MahnStufe)
                    .ThenByDescending(x => x.Id)
                    .FirstOrDefault();
                // Paid records are removed before choosing, so an older unpaid record can become
                // current. Example: stages 0 and 1 on the same date, so stage 1 wins, and Id
                // breaks any remaining tie. If the chosen record has a status other than Offen,
                // the whole chain is skipped.
                if (m == null || m.Status != MahnStatus.Offen) continue; // nur offene Stufen

                // The customer filter compares the chosen record's KundenId.
                if (filter.KundeId != null && m.KundenId != filter.KundeId) continue;

                // The window check includes both ends by date, and an overdue deadline bypasses
                // it.
                DateTime frist = MahnFrist.Wirksam(m);
                bool ueberfaellig = MahnFrist.IstAbgelaufen(frist, heute);
                if ((frist < von.Date || frist > bis.Date)
                    && !ueberfaellig) // abgelaufene Fristen auch außerhalb des Zeitraums
                    continue;

                // The title is built before the search-text filter, so the search also matches the
                // invoice number, the stage name and the amount formatted in the current culture.
                string titel = $"Mahnfrist: RG {m.RechnungsNr} · {StufenName(m.MahnStufe)} · {m.Gesamtbetrag:N2} €";
                if (!string.IsNullOrWhiteSpace(filter.Suchtext) && !titel.Contains(filter.Suchtext, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Overdue takes precedence over due-today in the status; the EventKey uses the
                // record Id, not the chain key.
                events.Add(new CalendarEventModel
                {
                    EventKey = $"mahnung:{m.Id}",
                    Typ = CalendarEventTyp.Mahnfrist,
                    ProviderKey = Key,
                    IstVirtuell = true,
                    Titel = titel,
                    Start = frist,
                    Ende = frist.AddDays(1).AddSeconds(-1),
                    Ganztaegig = true,
                    FarbeHex = ueberfaellig ? FarbeUeberfaellig : FarbeOffen,
                    IconKind = "AlertOutline",
                    Status = ueberfaellig ? CalendarEventStatus.Ueberfaellig
                        : frist == heute ? CalendarEventStatus.FaelligHeute : CalendarEventStatus.Bestaetigt,
                    KundeId = m.KundenId,
                    DokumentId = m.BelegId
                });
            }

            return events;
        }

        // Ein VORGANG: eine Mahnkette je Beleg – bevorzugt per Beleg-Id, sonst über Nummer und Kunde
        private static string Vorgang(MahnungModel m)
            => m.BelegId > 0 ? "id:" + m.BelegId : "nr:" + m.RechnungsNr?.Trim() + "|k:" + m.KundenId;

        // Der Mahnstopp-Vermerk steht in der Notiz der Mahnung.
        private static bool IstMahnstopp(MahnungModel m)
            => (m.Notiz ?? string.Empty).Contains("Mahnstopp", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Clamp maps negative stages to the first name and any stage above 2 to the last one, so
        /// stage 5 is shown as "Mahnung 3".
        /// </summary>
        private static string StufenName(int stufe) => System.Math.Clamp(stufe, 0, 2) switch
        {
            0 => "Zahlungserinnerung",
            1 => "Mahnung 2",
            _ => "Mahnung 3"
        };

    }
}
