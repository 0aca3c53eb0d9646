/*
 * Stores and loads HR data through the Postgrest client held by a shared database object. Most
 * reads, inserts and deletes are scoped to the company id taken from that object's current company
 * model. For each entity, reads build a filtered and ordered query and return the response models,
 * and writes stamp the company id and timestamps before sending. Reads of bookings, breaks and
 * absences first run the results through time-normalising helpers, then filter by date in memory
 * rather than on the server. Bulk deletes clear dependent tables before the rows they reference.
 * Break inserts, shift-template deletes and hidden-field inserts add conflict or soft-delete
 * handling.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Hr;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    /// <summary>
    /// Repository over one database object and no other state. FirmaId is read on every access, so
    /// the company scope follows whatever company model that object holds at the time of each call.
    /// </summary>
    public class HrRepositorySupabase : IHrRepository
    {
        /// <summary>
        /// Supplies both the Postgrest client and the company model. Every query in this class goes
        /// through it.
        /// </summary>
        private readonly DatabaseSupabase _db;

        public HrRepositorySupabase(DatabaseSupabase db)
        {
            // Fails at construction on null, so later _db accesses need no null checks.
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Evaluated on each use. With no company model loaded it yields 0, so filters then match
        /// Firma_Id 0 and inserts are stamped with 0.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;

        // ==================== Zeitkonto ====================

        public async Task<List<HrZeitkontoKorrektur>> GetZeitkontoKorrekturenAsync(int mitarbeiterId, DateTime bis)
        {
            // Stichtag is compared against midnight of bis, so a correction whose Stichtag carries
            // a time later on that same day falls outside the result. Rows come back oldest first.
            var response = await _db.Client.From<HrZeitkontoKorrektur>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Where(x => x.Stichtag <= bis.Date)
                .Order(x => x.Stichtag, Ordering.Ascending)
                .Get();
            return response.Models;
        }

        public async Task<HrZeitkontoKorrektur> AddZeitkontoKorrekturAsync(HrZeitkontoKorrektur korrektur)
        {
            // Id is cleared and the company and creation stamps are overwritten, so an object
            // carrying an earlier id or another company is sent with this company's values.
            korrektur.Id = 0;
            korrektur.Firma_Id = FirmaId;
            korrektur.ErstelltAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrZeitkontoKorrektur>().Insert(korrektur);
            // If the server returns no row, the caller's own object is returned, still with Id 0,
            // instead of throwing like the other insert methods.
            return response.Models.FirstOrDefault() ?? korrektur;
        }

        // ==================== Mitarbeiter ====================

        public async Task<ObservableCollection<Mitarbeiter>> GetMitarbeiterAsync()
        {
            // All employees of the company, sorted by surname, in a new ObservableCollection. An
            // empty result gives an empty collection.
            var response = await _db.Client.From<Mitarbeiter>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Nachname, Ordering.Ascending)
                .Get();
            return new ObservableCollection<Mitarbeiter>(response.Models);
        }

        public async Task<Mitarbeiter> GetMitarbeiterByIdAsync(int id)
        {
            var response = await _db.Client.From<Mitarbeiter>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            // Null when the id does not exist or belongs to another company, because both filters
            // apply.
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        public async Task<Mitarbeiter> AddMitarbeiterAsync(Mitarbeiter m)
        {
            // The company id is forced to the current one, and both timestamps use UTC.
            m.Firma_Id = FirmaId;
            m.ErstelltAm = DateTime.UtcNow;
            m.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<Mitarbeiter>().Insert(m);
            // Models[0] throws ArgumentOutOfRangeException if the server returns no row. Every
            // insert in this class that indexes the result shares this behaviour.
            return response.Models[0];
        }

        public async Task<Mitarbeiter> UpdateMitarbeiterAsync(Mitarbeiter m)
        {
            // Only the change time is refreshed. The row is matched by the model's key, with no
            // company filter, and whatever Firma_Id the object holds is written back.
            m.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<Mitarbeiter>().Update(m);
            return response.Models[0];
        }

        public async Task DeleteMitarbeiterAsync(int id)
        {
            // Deletes by id. The extra company filter keeps the request from touching another
            // company's row with that id.
            await _db.Client.From<Mitarbeiter>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Removes every employee of the company along with their HR data. Each statement is a
        /// separate request, so if one fails, the deletions before it stay in effect.
        /// </summary>
        public async Task DeleteAllMitarbeiterAsync()
        {
            // Abhängige HR-Daten der Firma zuerst löschen, damit keine FK-Verletzungen auftreten.
            await _db.Client.From<HrPause>().Where(x => x.Firma_Id == FirmaId).Delete();
            // Bookings go after breaks, the same order ResetAllStempeldatenAsync uses for these
            // two tables.
            await _db.Client.From<HrZeitbuchung>().Where(x => x.Firma_Id == FirmaId).Delete();
            await _db.Client.From<HrGenehmigung>().Where(x => x.Firma_Id == FirmaId).Delete();
            await _db.Client.From<HrAbwesenheit>().Where(x => x.Firma_Id == FirmaId).Delete();
            await _db.Client.From<HrMonatssaldo>().Where(x => x.Firma_Id == FirmaId).Delete();
            await _db.Client.From<HrAenderungsProtokoll>().Where(x => x.Firma_Id == FirmaId).Delete();
            await _db.Client.From<HrAussendienst>().Where(x => x.Firma_Id == FirmaId).Delete();
            await _db.Client.From<HrMitarbeiterDokument>().Where(x => x.Firma_Id == FirmaId).Delete();
            await _db.Client.From<HrMitarbeiterEigentum>().Where(x => x.Firma_Id == FirmaId).Delete();
            await _db.Client.From<HrMitarbeiterQualifikation>().Where(x => x.Firma_Id == FirmaId).Delete();
            await _db.Client.From<HrMitarbeiterBemerkung>().Where(x => x.Firma_Id == FirmaId).Delete();

            // Selbstreferenzielle FKs (VorgesetzterId) vor dem Löschen auf NULL setzen.
            var mitarbeiter = await GetMitarbeiterAsync();
            // The list is read again after the dependent tables are cleared, and each employee's
            // VorgesetzterId is set to null in memory.
            foreach (var ma in mitarbeiter)
                ma.VorgesetzterId = null;
            // The upsert is skipped for a company with no employees. Otherwise every employee is
            // sent in one batch, so no supervisor reference remains before the final delete.
            if (mitarbeiter.Count > 0)
                await _db.Client.From<Mitarbeiter>().Upsert(mitarbeiter.ToList());

            // Final delete of the employee rows themselves, now free of references to each other.
            await _db.Client.From<Mitarbeiter>().Where(x => x.Firma_Id == FirmaId).Delete();
        }

        // ==================== Zeitbuchungen ====================

        // Gelesene Zeitwerte auf Kalendertag bzw. UTC normalisieren.
        private static HrZeitbuchung NormalisiereZeiten(HrZeitbuchung b)
        {
            // The adjusted values overwrite the fields of the same instance, which is also
            // returned. So ForEach calls change the response list in place, and the Add and Update
            // methods can return the call's result directly.
            b.Datum = Database.PostgrestZeit.AlsDatum(b.Datum);
            b.Zeitpunkt = Database.PostgrestZeit.AlsUtc(b.Zeitpunkt);
            b.ErstelltAm = Database.PostgrestZeit.AlsUtc(b.ErstelltAm);
            return b;
        }

        /// <summary>
        /// Break counterpart of the booking helper. It covers the day, start, end and creation
        /// time.
        /// </summary>
        private static HrPause NormalisiereZeiten(HrPause p)
        {
            p.Datum = Database.PostgrestZeit.AlsDatum(p.Datum);
            p.StartZeit = Database.PostgrestZeit.AlsUtc(p.StartZeit);
            p.EndeZeit = Database.PostgrestZeit.AlsUtc(p.EndeZeit);
            p.ErstelltAm = Database.PostgrestZeit.AlsUtc(p.ErstelltAm);
            return p;
        }

        public async Task<List<HrZeitbuchung>> GetZeitbuchungenAsync(int mitarbeiterId, DateTime datum)
        {
            // Datum-Filter lokal nach der Normalisierung, nicht server-seitig.
            var response = await _db.Client.From<HrZeitbuchung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.Zeitpunkt, Ordering.Ascending)
                .Get();
            // Normalising has to happen before the filter so that the comparison sees the adjusted
            // Datum.
            response.Models.ForEach(x => NormalisiereZeiten(x));
            DateTime localDate = datum.Date;
            // Only the day is compared: a datum of 15:30 on day D keeps every booking whose
            // normalised Datum falls on D. FindAll keeps the server's ascending Zeitpunkt order.
            return response.Models.FindAll(x => x.Datum.Date == localDate);
        }

        /// <summary>
        /// Loads every booking of the company, not just those in the range, and narrows them down
        /// in memory.
        /// </summary>
        public async Task<List<HrZeitbuchung>> GetZeitbuchungenByRangeAsync(DateTime von, DateTime bis)
        {
            var response = await _db.Client.From<HrZeitbuchung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Zeitpunkt, Ordering.Ascending)
                .Get();
            response.Models.ForEach(x => NormalisiereZeiten(x));
            DateTime vonDate = von.Date;
            DateTime bisDate = bis.Date;
            // Both ends are inclusive: a range from day 1 to day 3 keeps bookings dated 1, 2 and
            // 3. If von is after bis, the result is empty.
            return response.Models.FindAll(x => x.Datum.Date >= vonDate && x.Datum.Date <= bisDate);
        }

        public async Task<HrZeitbuchung> AddZeitbuchungAsync(HrZeitbuchung buchung)
        {
            // Creation time uses UTC. The returned row is normalised like the read results, so
            // callers get the same shape from both paths.
            buchung.Firma_Id = FirmaId;
            buchung.ErstelltAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrZeitbuchung>().Insert(buchung);
            return NormalisiereZeiten(response.Models[0]);
        }

        public async Task<HrZeitbuchung> UpdateZeitbuchungAsync(HrZeitbuchung buchung)
        {
            // No timestamps are refreshed on update. The returned row is normalised before it goes
            // back.
            var response = await _db.Client.From<HrZeitbuchung>().Update(buchung);
            return NormalisiereZeiten(response.Models[0]);
        }

        public async Task DeleteZeitbuchungAsync(int id)
        {
            await _db.Client.From<HrZeitbuchung>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Removes breaks for all employees and all dates of the company.
        /// </summary>
        public async Task DeleteAllPausenAsync()
        {
            await _db.Client.From<HrPause>()
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        public async Task DeleteAllZeitbuchungenAsync()
        {
            await _db.Client.From<HrZeitbuchung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Breaks are removed before bookings. These are two separate requests, so a failure in the
        /// second leaves the breaks already gone.
        /// </summary>
        public async Task ResetAllStempeldatenAsync()
        {
            await DeleteAllPausenAsync();
            await DeleteAllZeitbuchungenAsync();
        }

        public async Task DeleteAllMonatssaldenAsync()
        {
            await _db.Client.From<HrMonatssaldo>()
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Deletes approvals of every type, including those that reference absences.
        /// </summary>
        public async Task DeleteAllGenehmigungenAsync()
        {
            await _db.Client.From<HrGenehmigung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        public async Task DeleteAllAenderungsProtokollAsync()
        {
            await _db.Client.From<HrAenderungsProtokoll>()
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ==================== Pausen ====================

        public async Task<List<HrPause>> GetPausenAsync(int mitarbeiterId, DateTime datum)
        {
            // Datum-Filter lokal, nicht server-seitig (siehe GetZeitbuchungenAsync).
            var response = await _db.Client.From<HrPause>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.StartZeit, Ordering.Ascending)
                .Get();
            // Normalised before the date filter, as in the booking reads.
            response.Models.ForEach(x => NormalisiereZeiten(x));
            DateTime localDate = datum.Date;
            // Ordered by StartZeit from the server. Only the day part is compared against datum.
            return response.Models.FindAll(x => x.Datum.Date == localDate);
        }

        /// <summary>
        /// Breaks of all employees of the company on a single day, after the same normalisation.
        /// </summary>
        public async Task<List<HrPause>> GetPausenByDateAsync(DateTime datum)
        {
            // Datum-Filter lokal, nicht server-seitig (siehe GetZeitbuchungenAsync).
            var response = await _db.Client.From<HrPause>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.StartZeit, Ordering.Ascending)
                .Get();
            response.Models.ForEach(x => NormalisiereZeiten(x));
            DateTime localDate = datum.Date;
            return response.Models.FindAll(x => x.Datum.Date == localDate);
        }

        public async Task<List<HrPause>> GetPausenByMitarbeiterRangeAsync(int mitarbeiterId, DateTime von, DateTime bis)
        {
            // Datum-Filter lokal (zu AlsDatum normalisiert), nicht server-seitig.
            var response = await _db.Client.From<HrPause>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.StartZeit, Ordering.Ascending)
                .Get();
            response.Models.ForEach(x => NormalisiereZeiten(x));
            // Inclusive on both ends. An inverted range yields an empty list.
            return response.Models.FindAll(x => x.Datum.Date >= von.Date && x.Datum.Date <= bis.Date);
        }

        public async Task<HrPause> AddPauseAsync(HrPause pause)
        {
            // Company id and a UTC creation time are stamped before the insert attempt, so the
            // same object is used again in the fallback lookup below.
            pause.Firma_Id = FirmaId;
            pause.ErstelltAm = DateTime.UtcNow;
            // Catches only a PostgrestException whose message DbUniqueViolation.IstPostgrest
            // accepts. Any other error propagates unchanged.
            try
            {
                var response = await _db.Client.From<HrPause>().Insert(pause);
                return NormalisiereZeiten(response.Models[0]);
            }
            catch (Supabase.Postgrest.Exceptions.PostgrestException ex) when (DbUniqueViolation.IstPostgrest(ex.Message))
            {
                // Unique-Verletzung: bereits laufende Pause des Mitarbeiters zurückgeben (Idempotenz).
                var huelle = await _db.Client.From<HrPause>()
                    .Where(x => x.Firma_Id == FirmaId)
                    .Where(x => x.MitarbeiterId == pause.MitarbeiterId)
                    .Filter("ende_zeit", Operator.Is, (DateTime?)null)
                    .Get();
                // The lookup selects the employee's breaks with a null ende_zeit. If several come
                // back, the first one returned is used.
                if (huelle.Models.Count > 0)
                {
                    return NormalisiereZeiten(huelle.Models[0]);
                }
                // With no open break found, the original exception is rethrown with its stack
                // trace kept.
                throw;
            }
        }

        public async Task<HrPause> UpdatePauseAsync(HrPause pause)
        {
            // Update matched by key. The returned row is normalised like the read results.
            var response = await _db.Client.From<HrPause>().Update(pause);
            return NormalisiereZeiten(response.Models[0]);
        }

        public async Task DeletePauseAsync(int id)
        {
            await _db.Client.From<HrPause>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ==================== Abwesenheiten ====================

        // Kalendertage werden als UTC-Mittag gespeichert und beim Lesen auf den
        // UTC-Kalendertag zurückgeführt, damit Zeitzonenverschiebungen den Tag nicht verändern.
        private static DateTime AlsKalendertag(DateTime value)
        {
            // Local values are converted to UTC first. Unspecified values are taken as they are,
            // as if already UTC.
            DateTime localKind = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
            // Six hours are added before truncating. This keeps a stored noon on its day and moves
            // a late-evening UTC value into the next day. 12:00 on day D gives 18:00, so the date
            // is D. 22:00 UTC on day D, which is local midnight of D+1 at UTC+2, gives 04:00 on
            // D+1, so the date is D+1. The result is midnight UTC.
            return DateTime.SpecifyKind(localKind.AddHours(6).Date, DateTimeKind.Utc);
        }

        /// <summary>
        /// Storage form of a day is 12:00 UTC on the day AlsKalendertag yields. Noon is far enough
        /// from midnight that a zone shift of a few hours leaves the day unchanged.
        /// </summary>
        private static DateTime AlsSpeicherzeitpunkt(DateTime value) => AlsKalendertag(value).AddHours(12);

        /// <summary>
        /// Applied to every absence that is read or returned after a write, so callers only ever
        /// see midnight-UTC days.
        /// </summary>
        private static HrAbwesenheit MitKalendertagen(HrAbwesenheit a)
        {
            a.VonDatum = AlsKalendertag(a.VonDatum);
            a.BisDatum = AlsKalendertag(a.BisDatum);
            return a;
        }

        public async Task<ObservableCollection<HrAbwesenheit>> GetAbwesenheitenAsync()
        {
            // Newest start first. The dates are converted before the list is wrapped in a new
            // observable collection.
            var response = await _db.Client.From<HrAbwesenheit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.VonDatum, Ordering.Descending)
                .Get();
            response.Models.ForEach(a => MitKalendertagen(a));
            return new ObservableCollection<HrAbwesenheit>(response.Models);
        }

        public async Task<List<HrAbwesenheit>> GetAbwesenheitenByMitarbeiterAsync(int mitarbeiterId)
        {
            var response = await _db.Client.From<HrAbwesenheit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.VonDatum, Ordering.Descending)
                .Get();
            response.Models.ForEach(a => MitKalendertagen(a));
            return response.Models;
        }

        public async Task<List<HrAbwesenheit>> GetAbwesenheitenByRangeAsync(DateTime von, DateTime bis)
        {
            // Loads every absence of the company in ascending start order and filters in memory.
            var response = await _db.Client.From<HrAbwesenheit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.VonDatum, Ordering.Ascending)
                .Get();
            response.Models.ForEach(a => MitKalendertagen(a));
            // Overlap test: an absence is kept when it starts on or before bis and ends on or
            // after von. So one spanning days 1 to 10 is returned for a range of days 5 to 6.
            return response.Models.FindAll(x => x.VonDatum.Date <= bis.Date && x.BisDatum.Date >= von.Date);
        }

        public async Task<HrAbwesenheit> AddAbwesenheitAsync(HrAbwesenheit abwesenheit)
        {
            abwesenheit.Firma_Id = FirmaId;
            // Creation and change stamps use local time here, unlike the UTC stamps in the
            // employee methods.
            abwesenheit.ErstelltAm = DateTime.Now;
            abwesenheit.GeaendertAm = DateTime.Now;
            // Both dates are turned into noon UTC on the caller's object before it is inserted, so
            // the caller's instance is changed as well.
            abwesenheit.VonDatum = AlsSpeicherzeitpunkt(abwesenheit.VonDatum);
            abwesenheit.BisDatum = AlsSpeicherzeitpunkt(abwesenheit.BisDatum);
            var response = await _db.Client.From<HrAbwesenheit>().Insert(abwesenheit);
            return MitKalendertagen(response.Models[0]);
        }

        public async Task<HrAbwesenheit> UpdateAbwesenheitAsync(HrAbwesenheit abwesenheit)
        {
            abwesenheit.GeaendertAm = DateTime.Now;
            // Same conversion on update, so edited dates are stored in the same form as new ones.
            abwesenheit.VonDatum = AlsSpeicherzeitpunkt(abwesenheit.VonDatum);
            abwesenheit.BisDatum = AlsSpeicherzeitpunkt(abwesenheit.BisDatum);
            var response = await _db.Client.From<HrAbwesenheit>().Update(abwesenheit);
            return MitKalendertagen(response.Models[0]);
        }

        public async Task DeleteAbwesenheitAsync(int id)
        {
            await _db.Client.From<HrAbwesenheit>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        public async Task DeleteAllAbwesenheitenAsync()
        {
            await _db.Client.From<HrAbwesenheit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        public async Task DeleteAbwesenheitenByArtAsync(IReadOnlyCollection<AbwesenheitArt> arten)
        {
            // A null or empty list does nothing.
            if (arten == null || arten.Count == 0) return;

            // Betroffene Abwesenheiten per Art ermitteln und zusammen mit ihren Genehmigungen entfernen.
            var alle = await _db.Client.From<HrAbwesenheit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            var artSet = new HashSet<AbwesenheitArt>(arten);
            // Absences are matched by Art in memory, after all of the company's absences have been
            // loaded.
            var betroffene = alle.Models.Where(a => artSet.Contains(a.Art)).Select(a => a.Id).ToList();
            // Returns before the approvals are loaded when no absence matches.
            if (betroffene.Count == 0) return;

            var idSet = new HashSet<int>(betroffene);
            var genehmigungen = await _db.Client.From<HrGenehmigung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            // Approvals are scanned locally. Only those of type Abwesenheit whose ReferenzId
            // belongs to an affected absence are deleted, one request each.
            foreach (var g in genehmigungen.Models)
            {
                if (g.Typ == GenehmigungsTyp.Abwesenheit && idSet.Contains(g.ReferenzId))
                    await _db.Client.From<HrGenehmigung>()
                        .Where(x => x.Id == g.Id)
                        .Where(x => x.Firma_Id == FirmaId)
                        .Delete();
            }
            // Absences are deleted only after their approvals, again one request per id.
            foreach (var id in betroffene)
                await _db.Client.From<HrAbwesenheit>()
                    .Where(x => x.Id == id)
                    .Where(x => x.Firma_Id == FirmaId)
                    .Delete();
        }

        // ==================== Änderungsprotokoll ====================

        public async Task<List<HrAenderungsProtokoll>> GetProtokollAsync(int mitarbeiterId)
        {
            // Change log of one employee, newest change first.
            var response = await _db.Client.From<HrAenderungsProtokoll>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.GeaendertAm, Ordering.Descending)
                .Get();
            return response.Models;
        }

        public async Task<HrAenderungsProtokoll> AddProtokollAsync(HrAenderungsProtokoll eintrag)
        {
            eintrag.Firma_Id = FirmaId;
            // The change time is stamped at insert with local time and overrides any value the
            // caller set.
            eintrag.GeaendertAm = DateTime.Now;
            var response = await _db.Client.From<HrAenderungsProtokoll>().Insert(eintrag);
            return response.Models[0];
        }

        // ==================== Genehmigungen ====================

        public async Task<List<HrGenehmigung>> GetGenehmigungenAsync()
        {
            var response = await _db.Client.From<HrGenehmigung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.ErstelltAm, Ordering.Descending)
                .Get();
            return response.Models;
        }

        public async Task<List<HrGenehmigung>> GetOffeneGenehmigungenAsync()
        {
            // Only approvals with status Offen, newest first.
            var response = await _db.Client.From<HrGenehmigung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Status == GenehmigungsStatus.Offen)
                .Order(x => x.ErstelltAm, Ordering.Descending)
                .Get();
            return response.Models;
        }

        public async Task<List<HrGenehmigung>> GetGenehmigungenByMitarbeiterAsync(int mitarbeiterId)
        {
            var response = await _db.Client.From<HrGenehmigung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.ErstelltAm, Ordering.Descending)
                .Get();
            return response.Models;
        }

        public async Task<HrGenehmigung> AddGenehmigungAsync(HrGenehmigung genehmigung)
        {
            genehmigung.Firma_Id = FirmaId;
            // Creation time uses local time. Status and the other fields are sent as the caller
            // set them.
            genehmigung.ErstelltAm = DateTime.Now;
            var response = await _db.Client.From<HrGenehmigung>().Insert(genehmigung);
            return response.Models[0];
        }

        public async Task<HrGenehmigung> UpdateGenehmigungAsync(HrGenehmigung genehmigung)
        {
            // Update matched by key, without a company filter or timestamp refresh.
            var response = await _db.Client.From<HrGenehmigung>().Update(genehmigung);
            return response.Models[0];
        }

        public async Task DeleteGenehmigungAsync(int id)
        {
            await _db.Client.From<HrGenehmigung>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// The type is filtered through the raw column name "typ" using the enum's integer value,
        /// so the column has to hold the numeric enum. Every approval of that type for the
        /// reference id is deleted, whether there is none, one or several.
        /// </summary>
        public async Task DeleteGenehmigungenByReferenzAsync(int referenzId, GenehmigungsTyp typ)
        {
            await _db.Client.From<HrGenehmigung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.ReferenzId == referenzId)
                .Filter("typ", Operator.Equals, (int)typ)
                .Delete();
        }

        // ==================== HR-Einstellungen ====================

        public async Task<HrEinstellungen> GetHrEinstellungenAsync()
        {
            // Null while the company has no settings row yet.
            var response = await _db.Client.From<HrEinstellungen>()
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        public async Task<HrEinstellungen> SaveHrEinstellungenAsync(HrEinstellungen einstellungen)
        {
            einstellungen.Firma_Id = FirmaId;
            einstellungen.GeaendertAm = DateTime.Now;

            // An Id above 0 updates the existing row, and 0 or less inserts a new one. Passing the
            // returned object back next time therefore updates it instead of adding another row.
            if (einstellungen.Id > 0)
            {
                var response = await _db.Client.From<HrEinstellungen>().Update(einstellungen);
                return response.Models[0];
            }
            else
            {
                var response = await _db.Client.From<HrEinstellungen>().Insert(einstellungen);
                return response.Models[0];
            }
        }

        // ==================== Monatssaldo ====================

        public async Task<List<HrMonatssaldo>> GetMonatssaldenAsync(int mitarbeiterId, int jahr)
        {
            var response = await _db.Client.From<HrMonatssaldo>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Where(x => x.Jahr == jahr)
                .Order(x => x.Monat, Ordering.Ascending)
                .Get();
            return response.Models;
        }

        public async Task<HrMonatssaldo> GetMonatssaldoAsync(int mitarbeiterId, int jahr, int monat)
        {
            // Single balance for one employee and month. Null when none has been saved yet.
            var response = await _db.Client.From<HrMonatssaldo>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Where(x => x.Jahr == jahr)
                .Where(x => x.Monat == monat)
                .Get();
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        public async Task<HrMonatssaldo> SaveMonatssaldoAsync(HrMonatssaldo saldo)
        {
            saldo.Firma_Id = FirmaId;
            // ErstelltAm is overwritten with local time on every save, including updates.
            saldo.ErstelltAm = DateTime.Now;

            // Same Id rule as SaveHrEinstellungenAsync: a positive Id updates, anything else
            // inserts.
            if (saldo.Id > 0)
            {
                var response = await _db.Client.From<HrMonatssaldo>().Update(saldo);
                return response.Models[0];
            }
            else
            {
                var response = await _db.Client.From<HrMonatssaldo>().Insert(saldo);
                return response.Models[0];
            }
        }

        public async Task<List<HrMonatssaldo>> GetAllMonatssaldenAsync(int jahr, int monat)
        {
            // Balances of all employees for one month, ordered by employee id.
            var response = await _db.Client.From<HrMonatssaldo>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Jahr == jahr)
                .Where(x => x.Monat == monat)
                .Order(x => x.MitarbeiterId, Ordering.Ascending)
                .Get();
            return response.Models;
        }

        // ==================== Aussendienst ====================

        public async Task<List<HrAussendienst>> GetAussendienstAsync()
        {
            // Field-service entries of the company, newest start first.
            var response = await _db.Client.From<HrAussendienst>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.VonDatum, Ordering.Descending)
                .Get();
            return response.Models;
        }

        public async Task<List<HrAussendienst>> GetAussendienstByMitarbeiterAsync(int mitarbeiterId)
        {
            var response = await _db.Client.From<HrAussendienst>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.VonDatum, Ordering.Descending)
                .Get();
            return response.Models;
        }

        public async Task<List<HrAussendienst>> GetAussendienstByRangeAsync(DateTime von, DateTime bis)
        {
            var response = await _db.Client.From<HrAussendienst>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.VonDatum, Ordering.Ascending)
                .Get();
            // Stored dates are shifted to local time before their day is taken, and ToLocalTime
            // treats Unspecified values as UTC. von and bis are only truncated. The overlap rule
            // matches the one used for absences.
            return response.Models.FindAll(x => x.VonDatum.ToLocalTime().Date <= bis.Date && x.BisDatum.ToLocalTime().Date >= von.Date);
        }

        public async Task<HrAussendienst> AddAussendienstAsync(HrAussendienst eintrag)
        {
            eintrag.Firma_Id = FirmaId;
            // Both stamps use local time.
            eintrag.ErstelltAm = DateTime.Now;
            eintrag.GeaendertAm = DateTime.Now;
            var response = await _db.Client.From<HrAussendienst>().Insert(eintrag);
            return response.Models[0];
        }

        public async Task<HrAussendienst> UpdateAussendienstAsync(HrAussendienst eintrag)
        {
            eintrag.GeaendertAm = DateTime.Now;
            var response = await _db.Client.From<HrAussendienst>().Update(eintrag);
            return response.Models[0];
        }

        public async Task DeleteAussendienstAsync(int id)
        {
            await _db.Client.From<HrAussendienst>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ==================== Mitarbeiter-Dokumente ====================

        public async Task<List<HrMitarbeiterDokument>> GetMitarbeiterDokumenteAsync(int mitarbeiterId)
        {
            // Newest upload first. Documents of other employees and other companies are excluded.
            var response = await _db.Client.From<HrMitarbeiterDokument>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.HochgeladenAm, Ordering.Descending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// All documents of the company, in no particular order.
        /// </summary>
        public async Task<List<HrMitarbeiterDokument>> GetAlleMitarbeiterDokumenteAsync()
        {
            var response = await _db.Client.From<HrMitarbeiterDokument>()
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models;
        }

        public async Task<HrMitarbeiterDokument> AddMitarbeiterDokumentAsync(HrMitarbeiterDokument dok)
        {
            dok.Firma_Id = FirmaId;
            // Upload time is stamped with local time at insert.
            dok.HochgeladenAm = DateTime.Now;
            var response = await _db.Client.From<HrMitarbeiterDokument>().Insert(dok);
            return response.Models[0];
        }

        public async Task<HrMitarbeiterDokument> UpdateMitarbeiterDokumentAsync(HrMitarbeiterDokument dok)
        {
            var response = await _db.Client.From<HrMitarbeiterDokument>().Update(dok);
            return response.Models[0];
        }

        public async Task DeleteMitarbeiterDokumentAsync(int id)
        {
            await _db.Client.From<HrMitarbeiterDokument>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ==================== Dokument-Feld-Vorlagen ====================

        public async Task<List<HrDokumentFeldVorlage>> GetDokumentFeldVorlagenAsync(int mitarbeiterId)
        {
            // Hidden template ids are fetched first, in a separate request.
            var ausgeblendet = await GetAusgeblendeteDokumentFeldVorlageIdsAsync(mitarbeiterId);
            var response = await _db.Client.From<HrDokumentFeldVorlage>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.SortOrder, Ordering.Ascending)
                .Get();
            // Keeps templates marked for everyone or tied to this employee, minus those the
            // employee has hidden. The result is then sorted again in memory by SortOrder, with
            // Name breaking ties.
            return response.Models
                .Where(v => (v.IstFuerAlle || v.MitarbeiterId == mitarbeiterId)
                            && !ausgeblendet.Contains(v.Id))
                .OrderBy(v => v.SortOrder)
                .ThenBy(v => v.Name)
                .ToList();
        }

        public async Task<List<HrDokumentFeldVorlage>> GetAlleDokumentFeldVorlagenAsync()
        {
            var response = await _db.Client.From<HrDokumentFeldVorlage>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.SortOrder, Ordering.Ascending)
                .Get();
            // Every template of the company, including employee-specific ones, with no hiding
            // applied. Same local sort.
            return response.Models
                .OrderBy(v => v.SortOrder)
                .ThenBy(v => v.Name)
                .ToList();
        }

        public async Task<HrDokumentFeldVorlage> GetDokumentFeldVorlageByIdAsync(int id)
        {
            var response = await _db.Client.From<HrDokumentFeldVorlage>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            // Null when the id is missing or belongs to another company.
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        public async Task<int> CountDokumentFeldVorlagenAsync()
        {
            // Counts by loading every row and taking the list size on the client.
            var response = await _db.Client.From<HrDokumentFeldVorlage>()
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models.Count;
        }

        public async Task<HrDokumentFeldVorlage> AddDokumentFeldVorlageAsync(HrDokumentFeldVorlage vorlage)
        {
            vorlage.Firma_Id = FirmaId;
            var response = await _db.Client.From<HrDokumentFeldVorlage>().Insert(vorlage);
            return response.Models[0];
        }

        public async Task DeleteDokumentFeldVorlageAsync(int id)
        {
            // Deletes only the template. Hiding entries that refer to it are left as they are.
            await _db.Client.From<HrDokumentFeldVorlage>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        public async Task DeleteAlleDokumentFeldVorlagenAsync()
        {
            await _db.Client.From<HrDokumentFeldVorlage>()
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // Dokument-Feld-Ausblendung

        public async Task<HashSet<int>> GetAusgeblendeteDokumentFeldVorlageIdsAsync(int mitarbeiterId)
        {
            // Ids the employee has hidden. Duplicate rows collapse in the set, and the set is
            // empty when there are none.
            var response = await _db.Client.From<HrDokumentFeldAusblendung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Get();
            return response.Models
                .Select(x => x.VorlageId)
                .ToHashSet();
        }

        public async Task AddDokumentFeldAusblendungAsync(int mitarbeiterId, int vorlageId)
        {
            // Prüfen ob schon vorhanden
            var prüfung = await _db.Client.From<HrDokumentFeldAusblendung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Where(x => x.VorlageId == vorlageId)
                .Get();
            // An existing combination returns without inserting, so repeated calls with the same
            // pair leave one row. The check and the insert are separate requests.
            if (prüfung.Models.Count > 0)
                return;

            await _db.Client.From<HrDokumentFeldAusblendung>()
                .Insert(new HrDokumentFeldAusblendung
                {
                    Firma_Id = FirmaId,
                    MitarbeiterId = mitarbeiterId,
                    VorlageId = vorlageId
                });
        }

        // ==================== Mitarbeiter-Eigentum ====================

        public async Task<List<HrMitarbeiterEigentum>> GetMitarbeiterEigentumAsync(int mitarbeiterId)
        {
            // Company property of one employee, unordered.
            var r = await _db.Client.From<HrMitarbeiterEigentum>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Get();
            return r.Models;
        }

        public async Task<HrMitarbeiterEigentum> AddMitarbeiterEigentumAsync(HrMitarbeiterEigentum eintrag)
        {
            eintrag.Firma_Id = FirmaId;
            // Creation time uses local time.
            eintrag.ErstelltAm = DateTime.Now;
            var r = await _db.Client.From<HrMitarbeiterEigentum>().Insert(eintrag);
            return r.Models[0];
        }

        public async Task<HrMitarbeiterEigentum> UpdateMitarbeiterEigentumAsync(HrMitarbeiterEigentum eintrag)
        {
            var r = await _db.Client.From<HrMitarbeiterEigentum>().Update(eintrag);
            return r.Models[0];
        }

        public async Task DeleteMitarbeiterEigentumAsync(int id)
        {
            await _db.Client.From<HrMitarbeiterEigentum>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ==================== Mitarbeiter-Qualifikationen ====================

        public async Task<List<HrMitarbeiterQualifikation>> GetMitarbeiterQualifikationenAsync(int mitarbeiterId)
        {
            // Qualifications of one employee, unordered.
            var r = await _db.Client.From<HrMitarbeiterQualifikation>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Get();
            return r.Models;
        }

        public async Task<HrMitarbeiterQualifikation> AddMitarbeiterQualifikationAsync(HrMitarbeiterQualifikation eintrag)
        {
            eintrag.Firma_Id = FirmaId;
            // Creation time uses local time.
            eintrag.ErstelltAm = DateTime.Now;
            var r = await _db.Client.From<HrMitarbeiterQualifikation>().Insert(eintrag);
            return r.Models[0];
        }

        public async Task<HrMitarbeiterQualifikation> UpdateMitarbeiterQualifikationAsync(HrMitarbeiterQualifikation eintrag)
        {
            var r = await _db.Client.From<HrMitarbeiterQualifikation>().Update(eintrag);
            return r.Models[0];
        }

        public async Task DeleteMitarbeiterQualifikationAsync(int id)
        {
            await _db.Client.From<HrMitarbeiterQualifikation>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ==================== Mitarbeiter-Bemerkungen ====================

        public async Task<List<HrMitarbeiterBemerkung>> GetMitarbeiterBemerkungenAsync(int mitarbeiterId)
        {
            var r = await _db.Client.From<HrMitarbeiterBemerkung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.WichtigkeitInt, Ordering.Descending)
                .Get();
            return r.Models;
        }

        public async Task<List<HrMitarbeiterBemerkung>> GetAlleMitarbeiterBemerkungenAsync()
        {
            var r = await _db.Client.From<HrMitarbeiterBemerkung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return r.Models;
        }

        public async Task<HrMitarbeiterBemerkung> AddMitarbeiterBemerkungAsync(HrMitarbeiterBemerkung eintrag)
        {
            eintrag.Firma_Id = FirmaId;
            // Both stamps use UTC, as do the remaining methods below.
            eintrag.ErstelltAm = DateTime.UtcNow;
            eintrag.GeaendertAm = DateTime.UtcNow;
            var r = await _db.Client.From<HrMitarbeiterBemerkung>().Insert(eintrag);
            return r.Models[0];
        }

        public async Task<HrMitarbeiterBemerkung> UpdateMitarbeiterBemerkungAsync(HrMitarbeiterBemerkung eintrag)
        {
            eintrag.GeaendertAm = DateTime.UtcNow;
            var r = await _db.Client.From<HrMitarbeiterBemerkung>().Update(eintrag);
            return r.Models[0];
        }

        public async Task DeleteMitarbeiterBemerkungAsync(int id)
        {
            await _db.Client.From<HrMitarbeiterBemerkung>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ==================== Arbeitsort-Einstellung ====================

        public async Task<HrArbeitsortEinstellung> GetArbeitsortEinstellungAsync(int mitarbeiterId)
        {
            var response = await _db.Client.From<HrArbeitsortEinstellung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Get();
            // Null when the employee has no setting. Callers then use the Add method rather than
            // Update.
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        public async Task<HrArbeitsortEinstellung> AddArbeitsortEinstellungAsync(HrArbeitsortEinstellung eintrag)
        {
            eintrag.Firma_Id = FirmaId;
            eintrag.ErstelltAm = DateTime.UtcNow;
            eintrag.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrArbeitsortEinstellung>().Insert(eintrag);
            return response.Models[0];
        }

        public async Task<HrArbeitsortEinstellung> UpdateArbeitsortEinstellungAsync(HrArbeitsortEinstellung eintrag)
        {
            eintrag.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrArbeitsortEinstellung>().Update(eintrag);
            return response.Models[0];
        }

        // ==================== Wochenplan ====================

        public async Task<List<HrWochenplan>> GetWochenplanAsync(int mitarbeiterId)
        {
            var response = await _db.Client.From<HrWochenplan>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.Wochentag, Ordering.Ascending)
                .Get();
            return response.Models;
        }

        public async Task<HrWochenplan> AddWochenplanAsync(HrWochenplan eintrag)
        {
            eintrag.Firma_Id = FirmaId;
            eintrag.ErstelltAm = DateTime.UtcNow;
            eintrag.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrWochenplan>().Insert(eintrag);
            return response.Models[0];
        }

        public async Task<HrWochenplan> UpdateWochenplanAsync(HrWochenplan eintrag)
        {
            eintrag.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrWochenplan>().Update(eintrag);
            return response.Models[0];
        }

        public async Task DeleteWochenplanAsync(int id)
        {
            await _db.Client.From<HrWochenplan>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ==================== Arbeitsort-Abweichung ====================

        public async Task<List<HrArbeitsortAbweichung>> GetArbeitsortAbweichungenAsync(int mitarbeiterId)
        {
            var response = await _db.Client.From<HrArbeitsortAbweichung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.Datum, Ordering.Descending)
                .Get();
            return response.Models;
        }

        public async Task<List<HrArbeitsortAbweichung>> GetArbeitsortAbweichungenByRangeAsync(DateTime von, DateTime bis)
        {
            // Unlike the booking reads, filters on the server. Both ends are inclusive, and any
            // time part of von and bis is dropped.
            var response = await _db.Client.From<HrArbeitsortAbweichung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Datum >= von.Date)
                .Where(x => x.Datum <= bis.Date)
                .Order(x => x.Datum, Ordering.Ascending)
                .Get();
            return response.Models;
        }

        public async Task<HrArbeitsortAbweichung> AddArbeitsortAbweichungAsync(HrArbeitsortAbweichung eintrag)
        {
            eintrag.Firma_Id = FirmaId;
            eintrag.ErstelltAm = DateTime.UtcNow;
            eintrag.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrArbeitsortAbweichung>().Insert(eintrag);
            return response.Models[0];
        }

        public async Task<HrArbeitsortAbweichung> UpdateArbeitsortAbweichungAsync(HrArbeitsortAbweichung eintrag)
        {
            eintrag.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrArbeitsortAbweichung>().Update(eintrag);
            return response.Models[0];
        }

        public async Task DeleteArbeitsortAbweichungAsync(int id)
        {
            await _db.Client.From<HrArbeitsortAbweichung>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ==================== Schicht-Vorlagen ====================

        public async Task<List<HrSchichtVorlage>> GetSchichtVorlagenAsync()
        {
            var response = await _db.Client.From<HrSchichtVorlage>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Aktiv == true)
                .Order(x => x.SortOrder, Ordering.Ascending)
                .Get();
            return response.Models;
        }

        public async Task<HrSchichtVorlage> AddSchichtVorlageAsync(HrSchichtVorlage vorlage)
        {
            vorlage.Firma_Id = FirmaId;
            vorlage.ErstelltAm = DateTime.UtcNow;
            vorlage.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrSchichtVorlage>().Insert(vorlage);
            return response.Models[0];
        }

        public async Task<HrSchichtVorlage> UpdateSchichtVorlageAsync(HrSchichtVorlage vorlage)
        {
            vorlage.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrSchichtVorlage>().Update(vorlage);
            return response.Models[0];
        }

        public async Task DeleteSchichtVorlageAsync(int id)
        {
            // Soft-Delete (Aktiv=false), damit bestehende Zuweisungen/Pläne ihre Schichtart weiterhin auflösen können
            var response = await _db.Client.From<HrSchichtVorlage>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Single();

            // The loaded template is marked inactive and given a new change time. The whole object
            // is then written back by key.
            response.Aktiv = false;
            response.GeaendertAm = DateTime.UtcNow;
            await _db.Client.From<HrSchichtVorlage>().Update(response);
        }

        // ==================== Schicht-Zuweisung ====================

        public async Task<Dictionary<string, int>> GetSchichtVerwendungAsync()
        {
            var response = await _db.Client.From<HrWochenplan>()
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            // Counts weekly-plan entries per shift name without regard to case, skipping blank
            // values and the "—" placeholder. Entries "Früh", "früh" and "Spät" give Früh=2 and
            // Spät=1, and each key keeps the spelling of the first entry seen.
            return response.Models
                .Where(w => !string.IsNullOrWhiteSpace(w.Schicht) && w.Schicht != "—")
                .GroupBy(w => w.Schicht, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        }

        public async Task<List<HrWochenplan>> GetAlleWochenplaeneAsync()
        {
            var response = await _db.Client.From<HrWochenplan>()
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            // All weekly plans of the company, sorted in memory by employee, then week, then
            // weekday.
            return response.Models
                .OrderBy(w => w.MitarbeiterId)
                .ThenBy(w => w.Woche)
                .ThenBy(w => w.Wochentag)
                .ToList();
        }

        public async Task<List<HrSchichtZuweisung>> GetSchichtZuweisungenByRangeAsync(DateTime von, DateTime bis)
        {
            // Server-side range filter, inclusive on both days, ascending by date.
            var response = await _db.Client.From<HrSchichtZuweisung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Datum >= von.Date)
                .Where(x => x.Datum <= bis.Date)
                .Order(x => x.Datum, Ordering.Ascending)
                .Get();
            return response.Models;
        }

        public async Task<List<HrSchichtZuweisung>> GetMaschinenBesetzungenAsync()
        {
            var response = await _db.Client.From<HrSchichtZuweisung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MaschineId != null)
                .Order(x => x.Datum, Ordering.Ascending)
                .Get();
            return response.Models;
        }

        public async Task<List<HrSchichtZuweisung>> GetSchichtZuweisungenByMitarbeiterAsync(int mitarbeiterId, DateTime von, DateTime bis)
        {
            // Assignments of one employee in the inclusive range, filtered on the server.
            var response = await _db.Client.From<HrSchichtZuweisung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Where(x => x.Datum >= von.Date)
                .Where(x => x.Datum <= bis.Date)
                .Order(x => x.Datum, Ordering.Ascending)
                .Get();
            return response.Models;
        }

        public async Task<HrSchichtZuweisung> AddSchichtZuweisungAsync(HrSchichtZuweisung zuweisung)
        {
            zuweisung.Firma_Id = FirmaId;
            zuweisung.ErstelltAm = DateTime.UtcNow;
            zuweisung.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrSchichtZuweisung>().Insert(zuweisung);
            return response.Models[0];
        }

        public async Task<HrSchichtZuweisung> UpdateSchichtZuweisungAsync(HrSchichtZuweisung zuweisung)
        {
            zuweisung.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrSchichtZuweisung>().Update(zuweisung);
            return response.Models[0];
        }

        public async Task DeleteSchichtZuweisungAsync(int id)
        {
            await _db.Client.From<HrSchichtZuweisung>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        public async Task DeleteAllSchichtZuweisungenAsync()
        {
            // Removes every shift assignment of the company, including machine assignments.
            await _db.Client.From<HrSchichtZuweisung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ==================== Plan-Änderungsprotokoll ====================

        public async Task<List<HrPlanAenderung>> GetPlanAenderungenAsync(int max = 200)
        {
            var response = await _db.Client.From<HrPlanAenderung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.GeaendertAm, Ordering.Descending)
                .Limit(max)
                .Get();
            return response.Models;
        }

        public async Task<HrPlanAenderung> AddPlanAenderungAsync(HrPlanAenderung eintrag)
        {
            eintrag.Firma_Id = FirmaId;
            // The change time is stamped in UTC and overrides any value the caller set.
            eintrag.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrPlanAenderung>().Insert(eintrag);
            return response.Models[0];
        }
    }
}
