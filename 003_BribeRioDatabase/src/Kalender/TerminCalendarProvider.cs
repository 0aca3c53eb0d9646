/*
 * Builds the calendar events for a date window from one-off appointments and from series
 * occurrences expanded by KalenderSerienAuffaltung. It then applies the filter and maps each
 * remaining appointment to a CalendarEventModel, sorted by start. A reference-keyed dictionary
 * remembers which occurrence each appointment instance came from, so the participant lookup, event
 * key and series fields all point to the same occurrence. Private appointments of other users are
 * masked: the category, customer and status filters drop them, the priority filter and search see
 * only the masked values, and Map returns a grey "Belegt" event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Kalender;

namespace BribeRio.Database.Kalender
{
    /// <summary>
    /// Kalendertermine (Einzel- und Serientermine). Private Termine anderer
    /// Benutzer werden als "Belegt" maskiert.
    /// </summary>
    public sealed class TerminCalendarProvider : ICalendarEventProvider
    {
        /// <summary>
        /// Returned as ProviderKey and written into every event this provider produces.
        /// </summary>
        public const string Key = "termine";

        /// <summary>
        /// Einheitlicher Default für Termine ohne eigene Farbe und ohne Kategorie-Farbe.
        /// </summary>
        private const string DefaultFarbe = "#2563EB";

        private readonly IKalenderRepository _repo;
        /// <summary>
        /// Called once per GetEventsAsync call, so masking compares against the user current at
        /// that moment.
        /// </summary>
        private readonly Func<Guid> _aktuellerBenutzer;

        public TerminCalendarProvider(IKalenderRepository repo, Func<Guid> aktuellerBenutzer)
        {
            _repo            = repo ?? throw new ArgumentNullException(nameof(repo));
            _aktuellerBenutzer = aktuellerBenutzer ?? throw new ArgumentNullException(nameof(aktuellerBenutzer));
        }

        public string ProviderKey => Key;
        public string AnzeigeName => "Termine";

        // Leer: Termine sind immer sichtbar, Privatsphäre regelt die Maskierung.
        public string RequiredPermission => "";

        /// <summary>
        /// The token is only checked between the repository calls and is not passed into them.
        /// </summary>
        public async Task<IReadOnlyList<CalendarEventModel>> GetEventsAsync(
            DateTime von, DateTime bis, KalenderFilter filter, CancellationToken ct)
        {
            // Einmalige Einzeltermine (serie_id IS NULL) laden…
            var einzel = (await _repo.GetTermineByRangeAsync(von, bis))
                .Where(t => t.SerieId == null)
                .ToList();
            ct.ThrowIfCancellationRequested();

            // …und Serientermine mit ihren Vorkommen im Fenster dazu nehmen.
            var vorkommen = await SerienImZeitraumAsync(von, bis);
            ct.ThrowIfCancellationRequested();

            // ToDictionary throws if the repository returns two categories with the same Id.
            var kategorien = (await _repo.GetKategorienAsync())
                .ToDictionary(k => k.Id);
            ct.ThrowIfCancellationRequested();

            // Herkunft pro Termin merken, Anzeige, Ausklappen und Zeilen-Lookup
            // müssen alle dasselbe Vorkommen anbieten. Nach der Filterung wird
            // nur noch verglichen, keine neue Instanz gebaut.
            var herkunft = new Dictionary<KalenderTermin, KalenderVorkommen>(ReferenceEqualityComparer.Instance);
            // A copy, so series instances can be appended without changing einzel.
            var termine = einzel.ToList();
            foreach (var v in vorkommen)
            {
                // Keys compare by reference, so each expanded occurrence's own Termin instance
                // finds its occurrence, even when instances share an Id.
                herkunft[v.Termin] = v;
                termine.Add(v.Termin);
            }

            IEnumerable<KalenderTermin> gefiltert = termine;
            var aktBenutzer = _aktuellerBenutzer();

            // Filters combine with AND. Category, customer and status filters exclude masked
            // appointments so hidden values leak nothing. For example, filtering on category 3
            // hides another user's private appointment in category 3.
            if (filter.KategorieIds.Count > 0)
                gefiltert = gefiltert.Where(t => !SollMaskieren(t, aktBenutzer) && t.KategorieId.HasValue &&
                                                 filter.KategorieIds.Contains(t.KategorieId.Value));
            if (filter.KundeId is { } kundeId)
                gefiltert = gefiltert.Where(t => !SollMaskieren(t, aktBenutzer) && t.KundeId == kundeId);
            if (filter.Status is { } status)
                gefiltert = gefiltert.Where(t => !SollMaskieren(t, aktBenutzer) && t.Status == status);
            // Compares the priority as Map would show it, so a foreign private appointment matches
            // only when p equals KalenderPrioritaet.Niedrig.ToString().
            if (filter.Prioritaet is { } p)
                gefiltert = gefiltert.Where(t => (SollMaskieren(t, aktBenutzer) ? KalenderPrioritaet.Niedrig.ToString() : t.Prioritaet) == p);

            // Teilnehmer einmal pro Einzeltermin bzw. pro Serie laden; alle
            // Vorkommen einer Serie teilen sich die Serien-Start-Id.
            var kandidaten = gefiltert.ToList();
            // Occurrences use the series start id instead of their own id. For example, three
            // occurrences of one series plus one single appointment give two ids.
            var terminIds = kandidaten
                .Select(t => herkunft.TryGetValue(t, out var hv) ? hv.SerienStartId : t.Id)
                .Distinct()
                .ToList();
            var teilnehmer = await _repo.GetTeilnehmerFuerTermineAsync(terminIds);
            ct.ThrowIfCancellationRequested();
            // Maps each appointment or series start id to the set of participant user ids, using
            // the same key choice as above.
            var teilnehmerIds = teilnehmer
                .GroupBy(tt => tt.TerminId)
                .ToDictionary(g => g.Key, g => g.Select(tt => tt.User_Id).ToHashSet());

            IEnumerable<KalenderTermin> abbildung = kandidaten;
            // Keeps appointments owned by a selected user or having at least one selected
            // participant. Masked appointments are not excluded here and still appear as "Belegt".
            if (filter.BenutzerIds.Count > 0)
            {
                abbildung = abbildung.Where(t =>
                    filter.BenutzerIds.Contains(t.User_Id) ||
                    (teilnehmerIds.TryGetValue(herkunft.TryGetValue(t, out var vv) ? vv.SerienStartId : t.Id,
                        out var terminTeilnehmer) && terminTeilnehmer.Overlaps(filter.BenutzerIds)));
            }

            // A masked appointment matches only if the text occurs in "Belegt", such as "leg". A
            // null Ort counts as no match.
            if (!string.IsNullOrWhiteSpace(filter.Suchtext))
            {
                var s = filter.Suchtext;
                abbildung = abbildung.Where(t => SollMaskieren(t, aktBenutzer)
                    ? "Belegt".Contains(s, StringComparison.OrdinalIgnoreCase)
                    : t.Titel.Contains(s, StringComparison.OrdinalIgnoreCase) ||
                      (t.Ort?.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false) ||
                      t.Beschreibung.Contains(s, StringComparison.OrdinalIgnoreCase));
            }

            // Sorting happens after mapping; masked events keep their real start times, so order
            // is unaffected by masking.
            return abbildung
                .Select(t => Map(t, kategorien, aktBenutzer,
                    herkunft.TryGetValue(t, out var v) ? v : null))
                .OrderBy(e => e.Start)
                .ToList();
        }

        /// <summary>
        /// Returns early without querying series when no series appointments exist. GroupBy with
        /// First keeps one definition if the repository returns duplicate series rows.
        /// </summary>
        private async Task<List<KalenderVorkommen>> SerienImZeitraumAsync(DateTime von, DateTime bis)
        {
            var serienTermine = await _repo.GetSerienTermineAsync(von, bis);
            if (serienTermine.Count == 0) return new List<KalenderVorkommen>();

            var serienIds = serienTermine.Where(t => t.SerieId.HasValue).Select(t => t.SerieId!.Value).Distinct().ToList();
            var serien = (await _repo.GetSerienAsync(serienIds))
                .GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
            return KalenderSerienAuffaltung.Auffalten(serienTermine, serien, von, bis);
        }

        /// <summary>
        /// Only private appointments owned by someone else are masked; a user's own private
        /// appointments are shown in full.
        /// </summary>
        private static bool SollMaskieren(KalenderTermin t, Guid aktuellerBenutzer)
            => t.IstPrivat && t.User_Id != aktuellerBenutzer;

        private static CalendarEventModel Map(KalenderTermin t, IReadOnlyDictionary<int, KalenderKategorie> kategorien, Guid aktuellerBenutzer, KalenderVorkommen? vorkommen)
        {
            // Regular occurrences get a key built from series start id and original begin, which
            // is distinct per occurrence. Exceptions and single appointments use "termin:{Id}".
            var eventKey = vorkommen is { IstAusnahme: false }
                ? KalenderSerienAuffaltung.EventKey(vorkommen.SerienStartId, vorkommen.OriginalBeginn)
                : $"termin:{t.Id}";
            // Series fields are filled only for appointments that came from expansion.
            var serieId = vorkommen != null ? t.SerieId : null;
            var serieVorkommen = vorkommen?.OriginalBeginn;
            var serienAusnahme = vorkommen?.IstAusnahme ?? false;

            // The masked event keeps time, owner and appointment id but drops customer, document,
            // location and category.
            if (SollMaskieren(t, aktuellerBenutzer))
            {
                return new CalendarEventModel
                {
                    EventKey           = eventKey,
                    Typ                = CalendarEventTyp.Termin,
                    ProviderKey        = Key,
                    IstVirtuell        = false,
                    Titel              = "Belegt",
                    Start              = t.StartZeit,
                    Ende               = t.EndeZeit,
                    Ganztaegig         = t.Ganztaegig,
                    FarbeHex           = "#94A3B8",
                    IconKind           = "LockOutline",
                    Status             = CalendarEventStatus.Neutral,
                    Prioritaet         = KalenderPrioritaet.Niedrig.ToString(),
                    KundeId            = null,
                    DokumentId         = null,
                    BenutzerId         = t.User_Id,
                    TerminId           = t.Id,
                    IstMaskiert        = true,
                    SerieId            = serieId,
                    SerienStartId      = vorkommen?.SerienStartId,
                    SerieVorkommen     = serieVorkommen,
                    IstSerienAusnahme  = serienAusnahme
                };
            }

            // Colour order is own colour, then category colour, then birthday pink, then
            // DefaultFarbe. The category icon is only taken when the appointment has no own
            // colour.
            string? farbe = t.Farbe;
            string icon = "CalendarBlankOutline";
            if (string.IsNullOrEmpty(farbe) && t.KategorieId is { } kat &&
                kategorien.TryGetValue(kat, out var k))
            {
                farbe = k.Farbe;
                if (!string.IsNullOrEmpty(k.Icon)) icon = k.Icon;
            }

            // Geburtstag schlägt Kunden-Typ und -Icon.
            var typ      = CalendarEventTyp.Termin;
            int? alter  = null;
            // Age comes from the birth year derived from ReferenzId and the year of StartZeit.
            if (t.IstGeburtstag)
            {
                typ       = CalendarEventTyp.Geburtstag;
                icon      = "CakeVariantOutline";
                if (string.IsNullOrEmpty(farbe)) farbe = "#DB2777"; // Pink 600, dunkler als Error und eindeutig anders
                alter     = KalenderGeburtstag.Alter(
                    KalenderGeburtstag.Geburtsjahr(t.ReferenzId), t.StartZeit.Year);
            }
            else if (t.KundeId.HasValue)
            {
                // The customer icon replaces any category icon.
                typ  = CalendarEventTyp.Kundentermin;
                icon = "AccountOutline";
            }

            if (string.IsNullOrEmpty(farbe)) farbe = DefaultFarbe;

            return new CalendarEventModel
            {
                EventKey           = eventKey,
                Typ                = typ,
                ProviderKey        = Key,
                IstVirtuell        = false,
                Titel              = t.Titel,
                Start              = t.StartZeit,
                Ende               = t.EndeZeit,
                Ganztaegig         = t.Ganztaegig,
                FarbeHex           = farbe,
                IconKind           = icon,
                Status             = (CalendarEventStatus)t.Status,
                Prioritaet         = t.Prioritaet,
                KundeId            = t.KundeId,
                DokumentId         = t.DokumentId,
                BenutzerId         = t.User_Id,
                TerminId           = t.Id,
                Ort                = t.Ort ?? "",
                KategorieId        = t.KategorieId,
                SerieId            = serieId,
                SerienStartId      = vorkommen?.SerienStartId,
                SerieVorkommen     = serieVorkommen,
                IstSerienAusnahme  = serienAusnahme,
                Alter              = alter
            };
        }
    }
}
