using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Kalender;
using BribeRio.SharedModels.Tax;

namespace BribeRio.Database.Kalender;

/// <summary>
/// Kalender-Provider der OSS-Quartalsmeldungen – je Fälligkeitsdatum eine
/// ganztägige Reaktionsfrist. Virtuell: liest die Registrierungen und die
/// Meldungen der OSS-Steuer und schreibt nichts.
/// </summary>
/// <remarks>
/// Dieser Provider rechnet mit dem Gerüst der OSS-Fristen
/// (<see cref="OssFristUebersicht"/>): er übergibt die Registrierungs- und
/// Meldungslisten und das Stichtagsdatum, damit je Quartal genau eine Zeile
/// entsteht – erledigt, überfällig oder noch offen –, in der Farbe wie in der
/// Übersicht der OSS-Steuer.
/// </remarks>
public sealed class OssFristCalendarProvider : ICalendarEventProvider
{
    /// <summary>Fester Provider-Schlüssel der OSS-Fristen.</summary>
    public const string Key = "oss-fristen";

    private const string FarbeUeberfaellig = "#A6271C";
    private const string FarbeOffen = "#B5650E";
    private const string FarbeLaufend = "#475569";
    private const string FarbeErledigt = "#94A3B8";
    private readonly Func<Task<IReadOnlyList<OssRegistration>>> _registrierungen;
    private readonly Func<int, Task<IReadOnlyList<OssReturn>>> _meldungen;
    private readonly Func<DateTime> _heute;
    private readonly OssFristKalenderTexte _texte;
    /// <param name="registrierungen">Lädt die OSS-Registrierungen.</param>
    /// <param name="meldungen">Lädt die Meldungen eines Meldejahres.</param>
    /// <param name="heute">Referenzdatum (Standard: heute).</param>
    /// <param name="texte">
    /// Anzeige-Bausteine (Quelle, Ereignisbezeichnung); Standard ist
    /// <see cref="OssFristKalenderTexte.Deutsch"/>.
    /// </param>
    public OssFristCalendarProvider(
        Func<Task<IReadOnlyList<OssRegistration>>> registrierungen,
        Func<int, Task<IReadOnlyList<OssReturn>>> meldungen,
        Func<DateTime>? heute = null,
        OssFristKalenderTexte? texte = null)
    {
        _registrierungen = registrierungen ?? throw new ArgumentNullException(nameof(registrierungen));
        _meldungen = meldungen ?? throw new ArgumentNullException(nameof(meldungen));
        _heute = heute ?? (() => DateTime.Today);
        _texte = texte ?? OssFristKalenderTexte.Deutsch;
    }

    public string ProviderKey => Key;

    public string AnzeigeName => _texte.Quelle();

    public string RequiredPermission => "Oss.View";

    public async Task<IReadOnlyList<CalendarEventModel>> GetEventsAsync(
        DateTime von, DateTime bis, KalenderFilter filter, CancellationToken ct)
    {
        // Fristen gehören dem Unternehmen, nicht einem Kunden – ein
        // kundenbezogener Filter zeigt sie nicht.
        if (filter.KundeId.HasValue)
        {
            return Array.Empty<CalendarEventModel>();
        }

        var heute = _heute().Date;

        // A null result from the loader counts as no registrations.
        var registrierungen = (await _registrierungen().ConfigureAwait(false)
                               ?? Array.Empty<OssRegistration>()).ToList();
        ct.ThrowIfCancellationRequested();

        // The running quarter comes from the injected reference date, so tests can fix it.
        var laufend = OssQuartal.Fuer(heute);

        // Acht Quartale zurück – so weit reicht die Übersicht der Fristen.
        var vorher = laufend;
        // Example: from Q2 2025, eight steps back reach Q2 2023, so the year loop below requests
        // 2023, 2024 and 2025.
        for (var i = 0; i < 8; i++)
        {
            vorher = vorher.Vorheriges;
        }
        // Checked with no returns (null) first: if neither the running quarter nor the last eight
        // yield an obligation, no return year is loaded at all.
        if (OssFristUebersicht.FuerQuartal(laufend, registrierungen, null, heute) == null
            && OssFristUebersicht.Ermittle(registrierungen, null, heute, 8).Count == 0)
        {
            return Array.Empty<CalendarEventModel>();
        }

        // Die Meldungen aller Jahre vom ältesten betrachteten Quartal bis
        // zum laufenden.
        var alleMeldungen = new List<OssReturn>();
        // One loader call per year; a null result counts as empty, and cancellation is checked
        // after every year.
        for (var jahr = vorher.Jahr; jahr <= laufend.Jahr; jahr++)
        {
            alleMeldungen.AddRange(await _meldungen(jahr).ConfigureAwait(false)
                                   ?? Array.Empty<OssReturn>());
            ct.ThrowIfCancellationRequested();
        }

        var pflichten = new List<(OssQuartalsPflicht Pflicht, bool Laufend)>();
        // The running quarter is taken separately and flagged as running, which changes its title
        // and colour.
        var aktuell = OssFristUebersicht.FuerQuartal(laufend, registrierungen, alleMeldungen, heute);
        if (aktuell != null)
        {
            pflichten.Add((aktuell, true));
        }

        pflichten.AddRange(
            OssFristUebersicht.Ermittle(registrierungen, alleMeldungen, heute, 8)
                .Select(p => (p, false)));

        var ergebnis = new List<CalendarEventModel>();
        foreach (var (pflicht, istLaufend) in pflichten)
        {
            // Overdue deadlines bypass the window check, so an overdue quarter appears in every
            // requested range.
            var tag = pflicht.Frist.Date;
            var ueberfaellig = pflicht.Ueberfaellig;
            // Ein Fälligkeitsdatum im angefragten Fenster bekommt einen
            // sichtbaren Kalender-Eintrag; überfällige bleiben zusätzlich
            // sichtbar.
            if ((tag < von.Date || tag > bis.Date) && !ueberfaellig)
            {
                continue;
            }
            // With the default texts the title carries the status, so a search such as "fehlt"
            // finds quarters whose return is missing.
            var titel = _texte.Titel(pflicht, istLaufend);
            if (!string.IsNullOrWhiteSpace(filter.Suchtext)
                && !titel.Contains(filter.Suchtext, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Keyed by year and quarter, so each quarter yields one entry; a done quarter gets the
            // done colour and status even if overdue is also set.
            ergebnis.Add(new CalendarEventModel
            {
                EventKey = $"oss-frist:{pflicht.Quartal.Jahr}-{pflicht.Quartal.Quartal}",
                Typ = CalendarEventTyp.MeldeFrist,
                ProviderKey = Key,
                IstVirtuell = true,
                Titel = titel,
                Start = tag,
                Ende = tag.AddDays(1).AddSeconds(-1),
                Ganztaegig = true,
                // Die Farbe folgt der fachlichen Wertung: erledigt hellgrau,
                // überfällig rot, laufendes Quartal schiefergrau, offen orange
                FarbeHex = pflicht.Erledigt ? FarbeErledigt
                    : ueberfaellig ? FarbeUeberfaellig
                    : istLaufend ? FarbeLaufend
                    : FarbeOffen,
                IconKind = "Earth",
                Status = pflicht.Erledigt
                    ? CalendarEventStatus.Erledigt
                    : ueberfaellig ? CalendarEventStatus.Ueberfaellig
                    : tag == heute ? CalendarEventStatus.FaelligHeute
                    : CalendarEventStatus.Anstehend,
            });
        }
        return ergebnis;
    }
}
