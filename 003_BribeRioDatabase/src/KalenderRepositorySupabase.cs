/*
 * Reads and writes calendar data through the Supabase Postgrest client held by the injected
 * DatabaseSupabase: appointments, categories, per-user settings, participants, recurring series
 * and reminders. Every read and delete filters on the company id, which is taken from that object
 * at the time of each call. Inserts stamp the company id and UTC creation or change times before
 * sending. Large lists go through ExportSeitenLader, which is given a lambda that fetches one
 * Id-ordered page after a given Id. Participant and reminder changes first read the current rows
 * and then send separate remove, insert or update requests one after another.
 */
using BribeRio.SharedModels.Kalender;
using BribeRio.SharedModels.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database
{
    /// <summary>
    /// Supabase-Implementierung der Kalender-Datenhaltung. Alle Abfragen werden
    /// serverseitig auf die aktuelle Firma (aus der Session) eingeschraenkt.
    /// </summary>
    public class KalenderRepositorySupabase : IKalenderRepository
    {
        private readonly DatabaseSupabase _db;
        /// <summary>
        /// Page size for the paged loads. Range(0, Seite - 1) is inclusive on both ends, so each
        /// request asks for at most 1000 rows.
        /// </summary>
        private const int Seite = 1000;

        public KalenderRepositorySupabase(DatabaseSupabase db)
        {
            // A null database object is rejected here, so FirmaId and UserId can dereference _db
            // without a check.
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Read again on every access. Without a loaded company model it yields 0, and every filter
        /// and insert then uses company 0.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;
        /// <summary>
        /// Without a current user-company link this yields Guid.Empty, which AddTerminAsync would
        /// then store as the owner.
        /// </summary>
        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        /// <summary>
        /// Werte mit Unspecified-Kind werden als Lokalzeit markiert; andere
        /// Kinds bleiben unveraendert.
        /// </summary>
        private static DateTime EnsureLocalKind(DateTime dt)
        {
            // Only Unspecified is rewritten. SpecifyKind keeps the ticks, so the wall-clock value
            // is unchanged; only its interpretation is fixed as local time. Utc values pass
            // through untouched.
            return dt.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(dt, DateTimeKind.Local)
                : dt;
        }

        /// <summary>
        /// Formatiert einen Zeitpunkt als ISO-String in UTC mit explizitem 'Z'.
        /// </summary>
        private static string Zeitpunkt(DateTime zeit)
        {
            // A local 09:30 in a zone at UTC+2 becomes 07:30 UTC. A Utc input is not shifted.
            DateTime utc = EnsureLocalKind(zeit).ToUniversalTime();
            // The format has no fraction part, so 07:30:15.9 is written as "07:30:15Z" and
            // sub-second precision is dropped from the filter.
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        // ---- Termine ----
        //
        // Datums-Filter werden als exakte UTC-Zeitpunkte (ISO-String mit 'Z')
        // uebergeben, damit der Vergleich gegen timestamptz-Werte nicht um das
        // lokale Offset verschoben wird.

        /// <inheritdoc />
        public async Task<List<KalenderTermin>> GetTermineByRangeAsync(DateTime von, DateTime bis)
        {
            // The company id is captured once, so every page of this load uses the same value even
            // if the session changes meanwhile.
            int firmaId = FirmaId;
            string vonText = Zeitpunkt(von);
            string bisText = Zeitpunkt(bis);

            // The lambda receives the last Id seen and returns the next page. The x => x.Id
            // selector hands the loader each row's key.
            var alle = await ExportSeitenLader.LadeAlleAsync(
                async letzteId =>
                {
                    // Overlap test: start before bis and end at or after von. A 10:00–11:00 entry
                    // is found for the range 11:00–12:00 because its end equals von, but not for
                    // 09:00–10:00 because its start is not before bis.
                    var response = await _db.Client.From<KalenderTermin>()
                        .Where(x => x.Firma_Id == firmaId)
                        .Where(x => x.Geloescht == false)
                        .Where(x => x.Id > letzteId)
                        .Filter("start_zeit", Operator.LessThan, bisText)
                        .Filter("ende_zeit", Operator.GreaterThanOrEqual, vonText)
                        .Order(x => x.Id, Ordering.Ascending)
                        .Range(0, Seite - 1)
                        .Get();
                    return response.Models;
                },
                x => x.Id);

            // Pages arrive in Id order, so the combined list is re-sorted by start time in memory.
            return alle.OrderBy(x => x.StartZeit).ToList();
        }

        /// <inheritdoc />
        public async Task<KalenderTermin> GetTerminByIdAsync(int id)
        {
            // Not filtered on Geloescht, so a soft-deleted appointment of the company is still
            // returned by id.
            var response = await _db.Client.From<KalenderTermin>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            // Returns null when the id does not exist or belongs to another company.
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        /// <inheritdoc />
        public async Task<KalenderTermin> AddTerminAsync(KalenderTermin termin)
        {
            // Any company id set by the caller is overwritten with the session company.
            termin.Firma_Id = FirmaId;
            // An owner set by the caller is kept; only an empty one is filled from the session
            // user.
            if (termin.User_Id == Guid.Empty)
                termin.User_Id = UserId;
            // Both ends and the optional series start are marked local before sending, so
            // Unspecified values count as local time.
            termin.StartZeit = EnsureLocalKind(termin.StartZeit);
            termin.EndeZeit = EnsureLocalKind(termin.EndeZeit);
            if (termin.SerieOriginalStart.HasValue)
                termin.SerieOriginalStart = EnsureLocalKind(termin.SerieOriginalStart.Value);
            // Both stamps come from one moment in UTC. The appointment times themselves stay
            // local.
            termin.ErstelltAm = DateTime.UtcNow;
            termin.GeaendertAm = DateTime.UtcNow;

            // The inserted row is returned as the server sends it back, including its new Id.
            var response = await _db.Client.From<KalenderTermin>().Insert(termin);
            return response.Models[0];
        }

        /// <inheritdoc />
        public async Task<KalenderTermin> UpdateTerminAsync(KalenderTermin termin)
        {
            // The whole object is sent, so an empty owner would be written to the row; the update
            // is refused instead.
            if (termin.User_Id == Guid.Empty)
                throw new InvalidOperationException(
                    "KalenderTermin.User_Id fehlt — Update wuerde den Besitzer ueberschreiben.");
            termin.StartZeit = EnsureLocalKind(termin.StartZeit);
            termin.EndeZeit = EnsureLocalKind(termin.EndeZeit);
            if (termin.SerieOriginalStart.HasValue)
                termin.SerieOriginalStart = EnsureLocalKind(termin.SerieOriginalStart.Value);
            // Only the change stamp is renewed; ErstelltAm keeps whatever the caller's object
            // carries.
            termin.GeaendertAm = DateTime.UtcNow;

            var response = await _db.Client.From<KalenderTermin>().Update(termin);
            return response.Models[0];
        }

        /// <inheritdoc />
        public async Task SoftDeleteTerminAsync(int id)
        {
            // Only the flag and change stamp are set; the row stays. GetTermineByRangeAsync then
            // skips it, while GetTerminByIdAsync and GetSerienTermineAsync still return it.
            await _db.Client.From<KalenderTermin>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Set(x => x.Geloescht, true)
                .Set(x => x.GeaendertAm, DateTime.UtcNow)
                .Update();
        }

        // ---- Kategorien ----

        /// <inheritdoc />
        public async Task<List<KalenderKategorie>> GetKategorienAsync()
        {
            // Inactive categories are left out. The query is a single request, not paged.
            var response = await _db.Client.From<KalenderKategorie>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Aktiv == true)
                .Get();
            // Sorted in memory by Sortierung; rows with equal Sortierung are ordered by Name.
            return response.Models.OrderBy(k => k.Sortierung).ThenBy(k => k.Name).ToList();
        }

        /// <inheritdoc />
        public async Task<KalenderKategorie> AddKategorieAsync(KalenderKategorie kategorie)
        {
            kategorie.Firma_Id = FirmaId;
            kategorie.ErstelltAm = DateTime.UtcNow;
            kategorie.GeaendertAm = DateTime.UtcNow;

            var response = await _db.Client.From<KalenderKategorie>().Insert(kategorie);
            return response.Models[0];
        }

        // ---- Benutzer-Einstellungen ----

        /// <inheritdoc />
        public async Task<KalenderBenutzerEinstellung> GetEinstellungAsync(Guid userId)
        {
            // Returns null when the user has no settings row in this company.
            var response = await _db.Client.From<KalenderBenutzerEinstellung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.User_Id == userId)
                .Get();
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        /// <inheritdoc />
        public async Task<KalenderBenutzerEinstellung> SaveEinstellungAsync(KalenderBenutzerEinstellung einstellung)
        {
            // Both the insert and the update path need an owner, so an empty one fails before any
            // request.
            if (einstellung.User_Id == Guid.Empty)
                throw new InvalidOperationException("KalenderBenutzerEinstellung.User_Id fehlt.");
            einstellung.GeaendertAm = DateTime.UtcNow;
            // Id 0 marks a new row. Only that path sets the company id and creation stamp; an
            // update sends the object as given.
            if (einstellung.Id == 0)
            {
                einstellung.Firma_Id = FirmaId;
                einstellung.ErstelltAm = DateTime.UtcNow;
                var ins = await _db.Client.From<KalenderBenutzerEinstellung>().Insert(einstellung);
                return ins.Models[0];
            }
            var up = await _db.Client.From<KalenderBenutzerEinstellung>().Update(einstellung);
            return up.Models[0];
        }

        // ---- Teilnehmer ----

        /// <inheritdoc />
        public async Task<List<KalenderTerminTeilnehmer>> GetTeilnehmerAsync(int terminId)
        {
            // Returns an empty list when the appointment has no participants in this company.
            var response = await _db.Client.From<KalenderTerminTeilnehmer>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.TerminId == terminId)
                .Get();
            return response.Models;
        }

        /// <inheritdoc />
        public async Task<List<KalenderTerminTeilnehmer>> GetTeilnehmerFuerTermineAsync(
            List<int> terminIds)
        {
            // A null or empty list returns at once without any request.
            if (terminIds == null || terminIds.Count == 0)
                return new List<KalenderTerminTeilnehmer>();

            // One request per appointment id, all running at the same time. A repeated id is
            // fetched twice and its rows appear twice.
            var tasks = terminIds.Select(id => GetTeilnehmerAsync(id));
            var results = await Task.WhenAll(tasks);
            // Task.WhenAll keeps input order, so rows are grouped in the order of terminIds.
            return results.SelectMany(r => r).ToList();
        }

        /// <inheritdoc />
        public async Task<KalenderTerminTeilnehmer> AddTeilnehmerAsync(KalenderTerminTeilnehmer teilnehmer)
        {
            // The company id is forced; the caller sets TerminId, User_Id and Status.
            teilnehmer.Firma_Id = FirmaId;
            teilnehmer.ErstelltAm = DateTime.UtcNow;

            var response = await _db.Client.From<KalenderTerminTeilnehmer>().Insert(teilnehmer);
            return response.Models[0];
        }

        /// <inheritdoc />
        public async Task RemoveTeilnehmerAsync(int id)
        {
            // Deletes the row for good, unlike the soft delete of appointments. An id from another
            // company matches nothing.
            await _db.Client.From<KalenderTerminTeilnehmer>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <inheritdoc />
        public async Task SetTeilnehmerAsync(int terminId, IReadOnlyList<Guid> userIds)
        {
            // The stored participants are the starting point; the target list is userIds.
            var existing = await GetTeilnehmerAsync(terminId);
            // ToDictionary throws if two stored rows share a User_Id.
            var existingByUser = existing.ToDictionary(t => t.User_Id);

            // Teilnehmer entfernen, die nicht mehr in der Liste sind.
            var toRemove = existing.Where(t => !userIds.Contains(t.User_Id)).ToList();
            // Removals are sent one by one and finish before any insert starts.
            foreach (var teilnehmer in toRemove)
            {
                await RemoveTeilnehmerAsync(teilnehmer.Id);
            }

            // Neue Teilnehmer anlegen.
            // Duplicates in userIds are collapsed first, because existingByUser is not updated
            // inside this loop.
            foreach (var userId in userIds.Distinct())
            {
                // Users already stored keep their row and status. Example: stored {A, B}, target
                // [B, C, C] removes A, adds C once as Eingeladen, and leaves B unchanged.
                if (!existingByUser.ContainsKey(userId))
                {
                    await AddTeilnehmerAsync(new KalenderTerminTeilnehmer
                    {
                        TerminId = terminId,
                        User_Id = userId,
                        Status = TeilnehmerStatus.Eingeladen
                    });
                }
            }
        }

        // ---- Serien ----

        /// <inheritdoc />
        public async Task<List<KalenderSerie>> GetSerienAsync()
        {
            // Series are loaded page by page with the same Id cursor, with no other filter than
            // the company.
            int firmaId = FirmaId;
            return await ExportSeitenLader.LadeAlleAsync(
                async letzteId =>
                {
                    var response = await _db.Client.From<KalenderSerie>()
                        .Where(x => x.Firma_Id == firmaId)
                        .Where(x => x.Id > letzteId)
                        .Order(x => x.Id, Ordering.Ascending)
                        .Range(0, Seite - 1)
                        .Get();
                    return response.Models;
                },
                x => x.Id);
        }

        /// <inheritdoc />
        public async Task<List<KalenderTermin>> GetSerienTermineAsync()
        {
            // Nur Termine holen, die eine Serien-Referenz haben (serie_id nicht NULL).
            //
            // Die Abfrage laeuft seitenweise (Order asc + id > letzteId, Range je
            // Seite), damit alle Zeilen geladen werden.
            int firmaId = FirmaId;
            // No Geloescht filter here, so soft-deleted appointments with a series are included.
            return await ExportSeitenLader.LadeAlleAsync(
                async letzteId =>
                {
                    // Not with Operator.Is and "null" becomes "serie_id is not null" on the
                    // server.
                    var response = await _db.Client.From<KalenderTermin>()
                        .Where(x => x.Firma_Id == firmaId)
                        .Where(x => x.Id > letzteId)
                        .Not("serie_id", Operator.Is, "null")
                        .Order(x => x.Id, Ordering.Ascending)
                        .Range(0, Seite - 1)
                        .Get();
                    return response.Models;
                },
                x => x.Id);
        }

        /// <inheritdoc />
        public async Task<KalenderSerie> AddSerieAsync(KalenderSerie serie)
        {
            // The optional end date is marked local like appointment times; the start fields are
            // sent as given.
            serie.Firma_Id = FirmaId;
            serie.ErstelltAm = DateTime.UtcNow;
            if (serie.EndeAm.HasValue)
                serie.EndeAm = EnsureLocalKind(serie.EndeAm.Value);

            var response = await _db.Client.From<KalenderSerie>().Insert(serie);
            return response.Models[0];
        }

        /// <inheritdoc />
        public async Task<KalenderSerie> UpdateSerieAsync(KalenderSerie serie)
        {
            // The company id is forced on update too, so a series cannot be moved to another
            // company.
            serie.Firma_Id = FirmaId;
            if (serie.EndeAm.HasValue)
                serie.EndeAm = EnsureLocalKind(serie.EndeAm.Value);

            var response = await _db.Client.From<KalenderSerie>().Update(serie);
            // If the server returns no row, the passed object is returned in place of an error.
            return response.Models.Count > 0 ? response.Models[0] : serie;
        }

        // ---- Erinnerungen ----

        /// <inheritdoc />
        public async Task<List<KalenderErinnerung>> GetErinnerungenAsync(Guid userId)
        {
            int firmaId = FirmaId;
            return await ExportSeitenLader.LadeAlleAsync(
                async letzteId =>
                {
                    // Only entries of the given user with Methode 0 are returned, each page
                    // ordered by Id for the cursor.
                    var response = await _db.Client.From<KalenderErinnerung>()
                        .Where(x => x.Firma_Id == firmaId)
                        .Where(x => x.User_Id == userId)
                        // Nur Erinnerungen der Anzeige-Methode.
                        .Where(x => x.Methode == 0)
                        .Where(x => x.Id > letzteId)
                        .Order(x => x.Id, Ordering.Ascending)
                        .Range(0, Seite - 1)
                        .Get();
                    return response.Models;
                },
                x => x.Id);
        }

        /// <inheritdoc />
        public async Task<KalenderErinnerung> GetErinnerungAsync(int terminId, Guid userId)
        {
            // Es koennen mehrere Eintraege pro (Termin, User) existieren; geliefert
            // wird der Anzeige-Eintrag mit der kleinsten Id.
            var response = await _db.Client.From<KalenderErinnerung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.TerminId == terminId)
                .Where(x => x.User_Id == userId)
                .Where(x => x.Methode == 0)
                .Order(x => x.Id, Ordering.Ascending)
                .Get();
            // Returns null when the user has no display reminder for this appointment.
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        /// <inheritdoc />
        public async Task SetErinnerungAsync(int terminId, Guid userId, int? minutenVorher)
        {
            // An empty user would match no row and create an ownerless reminder, so it is refused.
            if (userId == Guid.Empty)
                throw new InvalidOperationException("Erinnerung ohne Benutzer.");

            // The current entry decides between delete, insert, no change and update.
            var aktuell = await GetErinnerungAsync(terminId, userId);

            // A null value means removing the reminder.
            if (!minutenVorher.HasValue)
            {
                // The delete runs only if a display entry exists, but it has no Methode filter, so
                // it removes every reminder of this user for the appointment.
                if (aktuell != null)
                    await _db.Client.From<KalenderErinnerung>()
                        .Where(x => x.Firma_Id == FirmaId)
                        .Where(x => x.TerminId == terminId)
                        .Where(x => x.User_Id == userId)
                        .Delete();
                return;
            }

            // HasValue was checked above, so this is the given value.
            int neu = minutenVorher.GetValueOrDefault();
            // A new entry starts with no trigger time and no snooze.
            if (aktuell == null)
            {
                await _db.Client.From<KalenderErinnerung>().Insert(new KalenderErinnerung
                {
                    Firma_Id = FirmaId,
                    TerminId = terminId,
                    User_Id = userId,
                    MinutenVorher = neu,
                    Methode = 0, // Anzeige
                    ErstelltAm = DateTime.UtcNow
                });
                return;
            }

            // Same interval and no snooze: nothing to change, no request is sent.
            if (aktuell.MinutenVorher == neu && !aktuell.SnoozeBis.HasValue)
                return;

            // Wird der Abstand veraendert, den ausgeloesten Zeitpunkt zuruecksetzen,
            // damit die Erinnerung erneut ausloest. Ein bestehender Snooze wird
            // immer verworfen.
            if (aktuell.MinutenVorher != neu)
                aktuell.AusgeloestAm = null;
            else if (aktuell.AusgeloestAm.HasValue)
                aktuell.AusgeloestAm = EnsureLocalKind(aktuell.AusgeloestAm.Value);
            // Example: 15 changed to 30 clears AusgeloestAm. 15 kept with a snooze keeps
            // AusgeloestAm and only clears SnoozeBis.
            aktuell.MinutenVorher = neu;
            aktuell.SnoozeBis = null;

            // The whole entry is sent, including the fields adjusted above.
            await _db.Client.From<KalenderErinnerung>().Update(aktuell);
        }

        /// <inheritdoc />
        public async Task ErinnerungGemeldetAsync(int erinnerungId, DateTime terminBeginn)
        {
            // The stored trigger time is the passed appointment start, not the current time, and
            // it is marked local like other times.
            await _db.Client.From<KalenderErinnerung>()
                .Where(x => x.Id == erinnerungId)
                .Where(x => x.Firma_Id == FirmaId)
                .Set(x => x.AusgeloestAm, EnsureLocalKind(terminBeginn))
                .Update();
        }
    }
}
