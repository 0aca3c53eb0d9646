/*
 * Turns the shipments returned by the loader into virtual all-day calendar events. Each call loads
 * the full shipment list once and filters it in memory, in this order: allowed status, a set
 * VersendetAm, date inside the requested window, then the search text. The event status compares
 * the shipping day with the injected today.
 */
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Kalender;
using BribeRio.SharedModels.Versand;

namespace BribeRio.Database.Kalender;

/// <summary>
/// Virtueller Kalender-Provider: Versandzeitpunkte aus dem
/// Versandmodul (Sendungen mit gesetztem <see cref="Shipment.VersendetAm"/>).
/// </summary>
/// <remarks>
/// Die Sendungen liefert der übergebene Loader; der Provider schreibt nichts.
/// </remarks>
public sealed class ShipmentCalendarProvider : ICalendarEventProvider
{
    public const string Key = "versand";

    /// <summary>
    /// Sendungsstatus, deren Versandzeitpunkt im Kalender erscheint.
    /// </summary>
    private static readonly HashSet<int> RelevanteStati = new() { 0, 10, 20, 30, 40, 50 };
    private readonly Func<Task<System.Collections.ObjectModel.ObservableCollection<Shipment>>> _shipmentLoader;
    private readonly Func<System.DateTime> _heute;

    public ShipmentCalendarProvider(
        Func<Task<System.Collections.ObjectModel.ObservableCollection<Shipment>>> shipmentLoader,
        Func<System.DateTime>? heute = null)
    {
        _shipmentLoader = shipmentLoader
            ?? throw new System.ArgumentNullException(nameof(shipmentLoader));
        // Injecting heute lets the event status be computed against a fixed day; without it, the
        // current date is used.
        _heute = heute ?? (() => System.DateTime.Today);
    }

    public string ProviderKey => Key;

    public string AnzeigeName => "Versand";

    public string RequiredPermission => "Versand.View";

    public async Task<IReadOnlyList<CalendarEventModel>> GetEventsAsync(
        System.DateTime von, System.DateTime bis, KalenderFilter filter, System.Threading.CancellationToken ct)
    {
        // The loader receives no date range, so every shipment is fetched. Cancellation is checked
        // only after loading finishes.
        var alleVersand = await _shipmentLoader();
        ct.ThrowIfCancellationRequested();

        var ergebnis = new List<CalendarEventModel>();
        foreach (var sendung in alleVersand)
        {
            if (!RelevanteStati.Contains(sendung.Status))
            {
                continue;
            }
            if (sendung.VersendetAm is not { } versendet)
            {
                continue;
            }
            // Only the date part counts, so a shipment sent at 23:50 falls on that same day.
            var tag = versendet.Date;
            // Both bounds are inclusive by date: if von and bis are the same day, only that day's
            // shipments pass.
            if (tag < von.Date || tag > bis.Date)
            {
                continue;
            }
            // A blank or whitespace reference falls back to the Id, so Id 42 becomes "#42".
            var titel = string.IsNullOrWhiteSpace(sendung.ReferenzDokumentNr)
                ? $"#{sendung.Id}"
                : sendung.ReferenzDokumentNr;
            var sucheString = $"Versand: {titel}";
            // The search runs case-insensitively on the full title, including its "Versand: "
            // prefix, so searching "versand" matches every shipment.
            if (!string.IsNullOrWhiteSpace(filter.Suchtext)
                && !sucheString.Contains(filter.Suchtext, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Ende is one second before the next midnight, which covers the whole day. An earlier
            // day gets Ueberfaellig, today gets FaelligHeute, and a later day gets Anstehend.
            ergebnis.Add(new CalendarEventModel
            {
                EventKey = $"versand:{sendung.Id}",
                Typ = CalendarEventTyp.Versand,
                ProviderKey = Key,
                IstVirtuell = true,
                Titel = sucheString,
                Start = tag,
                Ende = tag.AddDays(1).AddSeconds(-1),
                Ganztaegig = true, // Versandzeitpunkt ohne Uhrzeit
                FarbeHex = "#475569",
                IconKind = "PackageVariantClosed",
                Status = tag < _heute().Date
                    ? CalendarEventStatus.Ueberfaellig
                    : tag == _heute().Date
                        ? CalendarEventStatus.FaelligHeute
                        : CalendarEventStatus.Anstehend,
                KundeId = null,
                DokumentId = null,
                QuellId = sendung.Id,
            });
        }
        return ergebnis;
    }
}
