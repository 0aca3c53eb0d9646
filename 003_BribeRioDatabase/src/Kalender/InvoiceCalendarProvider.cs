using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Kalender;
using BribeRio.SharedModels.Services;

namespace BribeRio.Database.Kalender
{
    /// <summary>
    /// Provider für Rechnungen als virtuelle Kalender-Termine: Fälligkeitstermin (ProviderKey
    /// "rechnungen", EventKeys rg-faellig:{id} / rg-skonto:{id}) und Skonto-Ende (Datum + SkontoTage,
    /// nur wenn SkontoTage > 0 und ein Skontosatz gesetzt ist). Nur offene Rechnungen; überfällige
    /// Rechnungen erscheinen auch außerhalb des Zeitraums.
    /// Kein eigener Cache – der Loader liefert die Dokumente. Leer bei keinen Treffern.
    /// </summary>
    public sealed class InvoiceCalendarProvider : ICalendarEventProvider
    {
        public const string Key = "rechnungen";

        private const int LookbackTage = 186; // Rückblick, damit ältere offene Rechnungen geladen werden

        private readonly Func<DateTime, DateTime, Task<List<Dokument>>> _dokumenteLoader;
        private readonly Func<DateTime> _heute;

        public InvoiceCalendarProvider(
            Func<DateTime, DateTime, Task<List<Dokument>>> dokumenteLoader,
            Func<DateTime> heute = null)
        {
            _dokumenteLoader = dokumenteLoader ?? throw new ArgumentNullException(nameof(dokumenteLoader));
            _heute = heute ?? (() => DateTime.Today);
        }

        public string ProviderKey => Key;
        public string AnzeigeName => "Rechnungen & Fristen";
        public string RequiredPermission => "Dokumente.Rechnung.View";

        public async Task<IReadOnlyList<CalendarEventModel>> GetEventsAsync(
            DateTime von, DateTime bis, KalenderFilter filter, CancellationToken ct)
        {
            // Loading starts 186 days before von, so older unpaid invoices can still reach the
            // overdue check. Whatever the loader leaves outside that window cannot appear.
            List<Dokument> dokumente = await _dokumenteLoader(von.AddDays(-LookbackTage), bis);
            ct.ThrowIfCancellationRequested();
            var events = new List<CalendarEventModel>();
            foreach (Dokument dok in dokumente)
            {
                // nur offene Rechnungen
                if (!string.Equals(dok.DokumentTyp, "Rechnung", StringComparison.OrdinalIgnoreCase) || dok.Bezahlt
                    || dok.Storniert || dok.ZahlungszielInTagen <= 0 || dok.IstVollstaendigGutgeschrieben
                    || BelegentwurfRegel.Ist(dok))
                {
                    continue;
                }

                if (filter.KundeId != null && dok.KundeId != filter.KundeId)
                {
                    continue;
                }

                DateTime faellig = dok.Faelligkeitsdatum.Date;
                bool ueberfaellig = dok.IstUeberfaellig;
                // Both ends of the range count here. An overdue invoice is shown at its due date
                // even when that date lies outside the range.
                if ((faellig >= von.Date && faellig <= bis.Date) || ueberfaellig)
                {
                    events.Add(Map(dok, faellig,
                        $"RG {dok.Nr} fällig · {dok.Brutto:N2} €",
                        CalendarEventTyp.RechnungFaellig, "rg-faellig",
                        ueberfaellig ? "#A6271C" : "#B5650E", "CurrencyEur")); // Überfällig=Rot (gedämpft), sonst Ocker
                }

                if (dok.SkontoTage > 0 && dok.SkontoPercent > 0)
                {
                    // Skonto ends SkontoTage days after the invoice date. For example, an invoice
                    // dated the 3rd with 14 days ends on the 17th. A past deadline is never shown,
                    // even inside the range.
                    DateTime skontoEnde = dok.Datum.AddDays(dok.SkontoTage).Date;
                    if (skontoEnde >= _heute().Date && skontoEnde >= von.Date && skontoEnde <= bis.Date)
                    {
                        events.Add(Map(dok, skontoEnde,
                            $"Skonto bis: RG {dok.Nr} ({dok.SkontoPercent:0.#} %)",
                            CalendarEventTyp.SkontoFrist, "rg-skonto", "#7C3AED", "Percent"));
                    }
                }
            }
            // The search runs on the finished titles, so it can match the number, the amount or
            // the word Skonto. It can keep one of an invoice's two entries and drop the other.
            if (!string.IsNullOrWhiteSpace(filter.Suchtext)) events = events.FindAll(e => e.Titel.Contains(filter.Suchtext, StringComparison.OrdinalIgnoreCase));
            return events;
        }

        private CalendarEventModel Map(Dokument d, DateTime tag, string titel, CalendarEventTyp typ, string keyPrefix, string farbe, string icon)
        {
            // EventKey is unique per invoice and entry kind. Status comes from the date alone:
            // before today it is overdue, today it is due today, later it is confirmed. It does
            // not read IstUeberfaellig, which picks the colour.
            return new CalendarEventModel
            {
                EventKey = $"{keyPrefix}:{d.ID}",
                Typ = typ,
                ProviderKey = Key,
                IstVirtuell = true,
                Titel = titel,
                Start = tag,
                Ende = tag.AddDays(1).AddSeconds(-1),
                Ganztaegig = true,
                FarbeHex = farbe,
                IconKind = icon,
                Status = tag < _heute().Date ? CalendarEventStatus.Ueberfaellig
                       : tag == _heute().Date ? CalendarEventStatus.FaelligHeute
                       : CalendarEventStatus.Bestaetigt,
                KundeId = d.KundeId,
                DokumentId = d.ID
            };
        }

    }
}
