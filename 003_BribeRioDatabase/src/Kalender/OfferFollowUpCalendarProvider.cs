using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Kalender;
using BribeRio.SharedModels.Services;

namespace BribeRio.Database.Kalender;

/// <summary>
/// Virtueller Kalender-Provider: meldet das Ende der
/// Angebotsgültigkeit (<see cref="Dokument.AngebotGueltigBis"/>) eine
/// einstellbare Anzahl von Tagen vorher als Nachfass-Termin.
/// </summary>
/// <remarks>
/// Virtuell: liest die Angebote nur über den übergebenen Loader und
/// schreibt nichts.
/// </remarks>
public sealed class OfferFollowUpCalendarProvider : ICalendarEventProvider
{
    public const string Key = "angebote";

    // Rückblick: Angebote liegen oft weit zurück, ihr Gültigkeitsende ist
    // aber der interessante Punkt („Nachfassen nötig?").
    private const int LookbackTage = 186;

    /// <summary>
    /// Compared case-insensitively against DokumentStatus; a missing status counts as empty and
    /// never matches, so such offers stay visible.
    /// </summary>
    private static readonly string[] AusgeschlosseneStatus =
        { "Angenommen", "Abgelehnt", "Abgelaufen", "Mit Auftrag", "Ohne Auftrag" };
    private readonly System.Func<System.DateTime, System.DateTime, Task<List<Dokument>>> _dokumenteLoader;
    private readonly int _vorlaufTage;
    private readonly System.Func<System.DateTime> _heute;
    public OfferFollowUpCalendarProvider(
        System.Func<System.DateTime, System.DateTime, Task<List<Dokument>>> dokumenteLoader,
        int vorlaufTage = 3,
        System.Func<System.DateTime>? heute = null)
    {
        // Injectable reference date so the past/today/upcoming status can be tested against a
        // fixed day; the default is the local date.
        _heute = heute ?? (() => System.DateTime.Today);
        _dokumenteLoader = dokumenteLoader
            ?? throw new System.ArgumentNullException(nameof(dokumenteLoader));
        // Not range-checked: 0 puts the entry on the expiry day itself, and a negative value puts
        // it after expiry.
        _vorlaufTage = vorlaufTage;
    }

    public string ProviderKey => Key;

    public string AnzeigeName => "Angebots-Nachfass";

    public string RequiredPermission => "Dokumente.Angebot.View";

    public async Task<IReadOnlyList<CalendarEventModel>> GetEventsAsync(
        System.DateTime von, System.DateTime bis, KalenderFilter filter,
        System.Threading.CancellationToken ct)
    {
        // Der Loader wird mit dem um den Rückblick erweiterten
        // von/bis-Fenster aufgerufen – er kann die Anfrage damit eingrenzen.
        var dokumente = await _dokumenteLoader(von.AddDays(-LookbackTage), bis);
        ct.ThrowIfCancellationRequested();
        var ergebnis = new List<CalendarEventModel>();
        foreach (var d in dokumente)
        {
            if (!string.Equals(d.DokumentTyp, "Angebot", System.StringComparison.OrdinalIgnoreCase)
                // Stornierte und Entwürfe ausblenden
                || d.Storniert
                || BelegentwurfRegel.Ist(d)
                || !d.AngebotGueltigBis.HasValue)
            {
                continue;
            }
            var status = d.DokumentStatus ?? "";
            // Angebote, die nicht mehr nachgefasst werden müssen, bekommen
            // keinen Kalendertermin mehr.
            if (System.Array.Exists(AusgeschlosseneStatus, s => string.Equals(s, status,
                    System.StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            // Kundenfilter
            if (filter.KundeId is { } filterKunde && d.KundeId != filterKunde)
            {
                continue;
            }
            // Example: valid until 20.06. with the default lead of 3 gives 17.06. Only this date
            // is tested against von/bis, not the expiry date.
            var nachfass = d.AngebotGueltigBis.Value.Date.AddDays(-_vorlaufTage);
            if (nachfass < von.Date || nachfass > bis.Date)
            {
                continue;
            }
            // Der Suchtext wird gegen den Titel (Nr + Datum) geprüft.
            var titel = $"Nachfassen: Angebot {d.Nr} (bis {d.AngebotGueltigBis:dd.MM.})";
            // The date in the title is the expiry date, not the follow-up date, so searching
            // "20.06." finds the entry shown on 17.06.
            if (!string.IsNullOrWhiteSpace(filter.Suchtext)
                && !titel.Contains(filter.Suchtext, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // One entry per offer, keyed by its ID; the entry ends at 23:59:59 of the follow-up
            // day.
            ergebnis.Add(new CalendarEventModel
            {
                EventKey = $"angebot-nachfass:{d.ID}",
                Typ = CalendarEventTyp.AngebotNachfass,
                ProviderKey = Key,
                IstVirtuell = true,
                Titel = titel,
                Start = nachfass,
                // Als ganztägiger Eintrag sichtbar
                Ende = nachfass.AddDays(1).AddSeconds(-1),
                Ganztaegig = true,
                FarbeHex = "#0891B2",
                IconKind = "PhoneOutline",
                Status = nachfass < _heute().Date
                    ? CalendarEventStatus.Ueberfaellig
                    : nachfass == _heute().Date
                        ? CalendarEventStatus.FaelligHeute
                        : CalendarEventStatus.Anstehend,
                KundeId = d.KundeId,
                DokumentId = d.ID,
            });
        }
        return ergebnis;
    }
}
