/*
 * Stores and loads the HR data of the current firm through the Supabase Postgrest client held by
 * DatabaseSupabase: employees, time bookings, breaks, absences, approvals, monthly balances, field
 * duty, documents, work locations, shift plans and plan changes. Each read and each delete filters
 * by the firm id taken from the database object, and each insert stamps that id onto the row
 * before sending it. Many reads load every row of the firm or the employee and then narrow by
 * calendar day in memory. Bookings and breaks pass through PostgrestZeit after loading, and
 * absence dates are written as noon UTC and read back as bare calendar days. The bulk deletes run
 * as a series of separate requests in a fixed order, with child rows removed before their parents.
 */
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Hr;
using Supabase.Postgrest;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;

namespace BribeRio.Database
{
    /// <summary>
    /// Holds no cached rows; every method builds a fresh request from _db.Client, so results always
    /// reflect the database at call time, and the firm scope is whatever FirmenModel holds when the
    /// call runs.
    /// </summary>
    public class HrRepositorySupabase : IHrRepository
    {
        /// <summary>
        /// Shared connection object; supplies both the Postgrest client and the firm whose id
        /// scopes every query.
        /// </summary>
        private readonly DatabaseSupabase _db;

        public HrRepositorySupabase(DatabaseSupabase db)
        {
            // A null argument is rejected here, so every later use of _db may assume it is set.
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Read anew on each access; when no firm model is loaded the id falls back to 0, and the
        /// queries then look for rows stamped with firm 0.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;

        /// <summary>
        /// Returns the employee's corrections with a Stichtag up to and including the day of bis,
        /// oldest first, so a caller can add them up in order; the time part of bis is dropped
        /// before the comparison.
        /// </summary>
        public async Task<List<HrZeitkontoKorrektur>> GetZeitkontoKorrekturenAsync(int mitarbeiterId, DateTime bis)
        {
            // Filtering and ordering run on the server; nothing is narrowed in memory afterwards.
            var response = await _db.Client.From<HrZeitkontoKorrektur>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Where(x => x.Stichtag <= bis.Date)
                .Order(x => x.Stichtag, Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Fills in the server-side fields before the insert and returns the stored row, or the
        /// passed object itself when the response carries no row.
        /// </summary>
        public async Task<HrZeitkontoKorrektur> AddZeitkontoKorrekturAsync(HrZeitkontoKorrektur korrektur)
        {
            // Clears any id the caller set, so the insert is sent with Id 0 even if the object was
            // used before.
            korrektur.Id = 0;
            korrektur.Firma_Id = FirmaId;
            korrektur.ErstelltAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrZeitkontoKorrektur>().Insert(korrektur);
            return response.Models.FirstOrDefault() ?? korrektur;
        }

        /// <summary>
        /// Sorted by Nachname on the server and wrapped in an ObservableCollection, so a bound list
        /// can follow later adds and removes.
        /// </summary>
        public async Task<ObservableCollection<Mitarbeiter>> GetMitarbeiterAsync()
        {
            var response = await _db.Client.From<Mitarbeiter>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Nachname, Constants.Ordering.Ascending)
                .Get();
            return new ObservableCollection<Mitarbeiter>(response.Models);
        }

        /// <summary>
        /// Filters by both id and firm, so an id that belongs to another firm yields null instead
        /// of that row.
        /// </summary>
        public async Task<Mitarbeiter?> GetMitarbeiterByIdAsync(int id)
        {
            var response = await _db.Client.From<Mitarbeiter>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        /// <summary>
        /// Sets the firm and both timestamps from one clock (UtcNow) before inserting; throws if
        /// the insert returns no row, because element 0 is read without a check.
        /// </summary>
        public async Task<Mitarbeiter> AddMitarbeiterAsync(Mitarbeiter m)
        {
            m.Firma_Id = FirmaId;
            m.ErstelltAm = DateTime.UtcNow;
            m.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<Mitarbeiter>().Insert(m);
            return response.Models[0];
        }

        /// <summary>
        /// Only GeaendertAm is refreshed; the row to change is found by the model's primary key,
        /// and the other fields are sent as they stand on the object.
        /// </summary>
        public async Task<Mitarbeiter> UpdateMitarbeiterAsync(Mitarbeiter m)
        {
            m.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<Mitarbeiter>().Update(m);
            return response.Models[0];
        }

        /// <summary>
        /// Removes nothing when the id exists only under another firm, because of the second
        /// filter.
        /// </summary>
        public async Task DeleteMitarbeiterAsync(int id)
        {
            await _db.Client.From<Mitarbeiter>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Deletes every HR row of the firm; each statement is its own request, so an exception
        /// stops the sequence and leaves the deletions already done in place.
        /// </summary>
        public async Task DeleteAllMitarbeiterAsync()
        {
            // Zuerst kindhafte Tabellen löschen (Foreign Key Abhängigkeiten)
            await _db.Client.From<HrPause>().Where(x => x.Firma_Id == FirmaId).Delete();
            // Bookings follow the breaks, the same order ResetAllStempeldatenAsync uses.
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

            // VorgesetzterId bei allen Mitarbeitern auf null setzen,
            // damit keine rekursive Foreign-Key-Constraint blockt
            var alleMitarbeiter = await GetMitarbeiterAsync();
            // Clears the superior link on the loaded objects only; nothing changes in the database
            // until the upsert below sends the whole list.
            foreach (var m in alleMitarbeiter)
            {
                m.VorgesetzterId = null;
            }
            // The upsert is skipped for a firm without employees, so no request with an empty list
            // is made.
            if (alleMitarbeiter.Count > 0)
            {
                // Writes back every employee row with all of its loaded fields, only the superior
                // id being changed, before the final delete removes them.
                await _db.Client.From<Mitarbeiter>().Upsert(alleMitarbeiter.ToList());
            }

            // Jetzt die Mitarbeiter selbst löschen
            await _db.Client.From<Mitarbeiter>()
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Runs a booking's Datum, Zeitpunkt and ErstelltAm through the PostgrestZeit helpers in
        /// place and returns the same instance, so it can wrap a response row inline.
        /// </summary>
        private static HrZeitbuchung NormalisiereZeiten(HrZeitbuchung b)
        {
            b.Datum = PostgrestZeit.AlsDatum(b.Datum);
            b.Zeitpunkt = PostgrestZeit.AlsUtc(b.Zeitpunkt);
            b.ErstelltAm = PostgrestZeit.AlsUtc(b.ErstelltAm);
            return b;
        }

        /// <summary>
        /// Same as the booking overload, for a break's Datum, StartZeit, EndeZeit and ErstelltAm.
        /// </summary>
        private static HrPause NormalisiereZeiten(HrPause p)
        {
            p.Datum = PostgrestZeit.AlsDatum(p.Datum);
            p.StartZeit = PostgrestZeit.AlsUtc(p.StartZeit);
            p.EndeZeit = PostgrestZeit.AlsUtc(p.EndeZeit);
            p.ErstelltAm = PostgrestZeit.AlsUtc(p.ErstelltAm);
            return p;
        }

        /// <summary>
        /// Loads every booking of the employee, not only that day's, normalises them, then keeps
        /// those whose Datum falls on the day of datum.
        /// </summary>
        public async Task<List<HrZeitbuchung>> GetZeitbuchungenAsync(int mitarbeiterId, DateTime datum)
        {
            var response = await _db.Client.From<HrZeitbuchung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.Zeitpunkt, Constants.Ordering.Ascending)
                .Get();
            // Normalising has to come before the day filter below, because the filter compares the
            // Datum values this step produces.
            response.Models.ForEach(x => NormalisiereZeiten(x));
            var localDate = datum.Date;
            // FindAll keeps the server order, so the day's bookings come back sorted by Zeitpunkt;
            // no match gives an empty list.
            return response.Models.FindAll(x => x.Datum.Date == localDate);
        }

        /// <summary>
        /// Like GetZeitbuchungenAsync but for all employees, keeping bookings whose day lies from
        /// von to bis, both ends included; a von later than bis gives an empty list.
        /// </summary>
        public async Task<List<HrZeitbuchung>> GetZeitbuchungenByRangeAsync(DateTime von, DateTime bis)
        {
            var response = await _db.Client.From<HrZeitbuchung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Zeitpunkt, Constants.Ordering.Ascending)
                .Get();
            response.Models.ForEach(x => NormalisiereZeiten(x));
            var vonDate = von.Date;
            var bisDate = bis.Date;
            return response.Models.FindAll(x => { var d = x.Datum.Date; return d >= vonDate && d <= bisDate; });
        }

        /// <summary>
        /// Stamps firm and creation time, inserts, and returns the stored row after normalisation;
        /// the caller's own object is not normalised.
        /// </summary>
        public async Task<HrZeitbuchung> AddZeitbuchungAsync(HrZeitbuchung buchung)
        {
            buchung.Firma_Id = FirmaId;
            buchung.ErstelltAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrZeitbuchung>().Insert(buchung);
            return NormalisiereZeiten(response.Models[0]);
        }

        /// <summary>
        /// Sends the booking as it stands, matched by primary key, and returns the normalised
        /// stored row.
        /// </summary>
        public async Task<HrZeitbuchung> UpdateZeitbuchungAsync(HrZeitbuchung buchung)
        {
            var response = await _db.Client.From<HrZeitbuchung>().Update(buchung);
            return NormalisiereZeiten(response.Models[0]);
        }

        /// <summary>
        /// Deletes at most the one booking with this id within the firm.
        /// </summary>
        public async Task DeleteZeitbuchungAsync(int id)
        {
            await _db.Client.From<HrZeitbuchung>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Clears every break of the firm in one request.
        /// </summary>
        public async Task DeleteAllPausenAsync()
        {
            await _db.Client.From<HrPause>()
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Clears every time booking of the firm in one request.
        /// </summary>
        public async Task DeleteAllZeitbuchungenAsync()
        {
            await _db.Client.From<HrZeitbuchung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Breaks are removed first and then bookings; if the first request throws, the second is
        /// never sent.
        /// </summary>
        public async Task ResetAllStempeldatenAsync()
        {
            await DeleteAllPausenAsync();
            await DeleteAllZeitbuchungenAsync();
        }

        /// <summary>
        /// Clears all monthly balances of the firm across all employees and years.
        /// </summary>
        public async Task DeleteAllMonatssaldenAsync()
        {
            await _db.Client.From<HrMonatssaldo>()
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Removes every approval of the firm, whatever its type or status.
        /// </summary>
        public async Task DeleteAllGenehmigungenAsync()
        {
            await _db.Client.From<HrGenehmigung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Removes the whole change log of the firm.
        /// </summary>
        public async Task DeleteAllAenderungsProtokollAsync()
        {
            await _db.Client.From<HrAenderungsProtokoll>()
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Loads all of the employee's breaks ordered by StartZeit, normalises them, then keeps the
        /// ones whose Datum is the day of datum.
        /// </summary>
        public async Task<List<HrPause>> GetPausenAsync(int mitarbeiterId, DateTime datum)
        {
            var response = await _db.Client.From<HrPause>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.StartZeit, Constants.Ordering.Ascending)
                .Get();
            response.Models.ForEach(x => NormalisiereZeiten(x));
            var localDate = datum.Date;
            return response.Models.FindAll(x => x.Datum.Date == localDate);
        }

        /// <summary>
        /// The same day filter as GetPausenAsync, but across all employees of the firm.
        /// </summary>
        public async Task<List<HrPause>> GetPausenByDateAsync(DateTime datum)
        {
            var response = await _db.Client.From<HrPause>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.StartZeit, Constants.Ordering.Ascending)
                .Get();
            response.Models.ForEach(x => NormalisiereZeiten(x));
            var localDate = datum.Date;
            return response.Models.FindAll(x => x.Datum.Date == localDate);
        }

        /// <summary>
        /// Day range with both ends included; the bounds are cut to whole days inside the filter,
        /// so times on von and bis have no effect.
        /// </summary>
        public async Task<List<HrPause>> GetPausenByMitarbeiterRangeAsync(int mitarbeiterId, DateTime von, DateTime bis)
        {
            var response = await _db.Client.From<HrPause>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.StartZeit, Constants.Ordering.Ascending)
                .Get();
            response.Models.ForEach(x => NormalisiereZeiten(x));
            return response.Models.FindAll(x => { var d = x.Datum.Date; return d >= von.Date && d <= bis.Date; });
        }

        /// <summary>
        /// Inserts a break; when the database reports a unique-key violation, the already open
        /// break of the same employee is returned in its place.
        /// </summary>
        public async Task<HrPause> AddPauseAsync(HrPause pause)
        {
            // These fields are set on the caller's object before the try, so they stay set even
            // when the insert fails.
            pause.Firma_Id = FirmaId;
            pause.ErstelltAm = DateTime.UtcNow;
            try
            {
                // On success the stored row is returned after normalisation, exactly as for time
                // bookings.
                var response = await _db.Client.From<HrPause>().Insert(pause);
                return NormalisiereZeiten(response.Models[0]);
            }
            catch (Supabase.Postgrest.Exceptions.PostgrestException ex) when (DbUniqueViolation.IstPostgrest(ex.Message))
            {
                // Unique-Verletzung: vorhandene offene Pause holen
                var bestehend = await _db.Client.From<HrPause>()
                    .Where(x => x.Firma_Id == FirmaId)
                    .Where(x => x.MitarbeiterId == pause.MitarbeiterId)
                    .Filter("ende_zeit", Constants.Operator.Is, (DateTime?)null)
                    .Get();
                // An open break is one whose ende_zeit is null; if several match, the first row
                // the server returns is used, since no order is set.
                if (bestehend.Models.Count > 0)
                    return NormalisiereZeiten(bestehend.Models[0]);
                // With no open break to hand back, the original Postgrest exception is rethrown
                // unchanged.
                throw;
            }
        }

        /// <summary>
        /// Sends the break as it stands, matched by primary key, and returns the normalised stored
        /// row.
        /// </summary>
        public async Task<HrPause> UpdatePauseAsync(HrPause pause)
        {
            var response = await _db.Client.From<HrPause>().Update(pause);
            return NormalisiereZeiten(response.Models[0]);
        }

        /// <summary>
        /// Deletes at most one break, and only within the current firm.
        /// </summary>
        public async Task DeletePauseAsync(int id)
        {
            await _db.Client.From<HrPause>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Turns a stored timestamp into a calendar day at 00:00 UTC. Local values are first
        /// converted to UTC; Utc and Unspecified values are taken as they are. Adding six hours
        /// before cutting to the date keeps the day of anything stored around midnight or noon:
        /// local midnight of day D in UTC+2 is 22:00 UTC on D-1, plus six hours is 04:00 on D,
        /// giving D; a value of 12:00 UTC becomes 18:00, still the same day. A UTC value of 18:00
        /// or later moves to the next day.
        /// </summary>
        private static DateTime AlsKalendertag(DateTime value)
        {
            var utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
            return DateTime.SpecifyKind(utc.AddHours(6).Date, DateTimeKind.Utc);
        }

        /// <summary>timestamptz ohne Ortszone: 12 Uhr UTC = 13/14 Uhr MEZ/MESZ, Kalendertag bleibt.</summary>
        private static DateTime AlsSpeicherzeitpunkt(DateTime value) =>
            AlsKalendertag(value).AddHours(12);

        /// <summary>
        /// Replaces both absence dates with their bare calendar days in place and returns the same
        /// object.
        /// </summary>
        private static HrAbwesenheit MitKalendertagen(HrAbwesenheit a)
        {
            a.VonDatum = AlsKalendertag(a.VonDatum);
            a.BisDatum = AlsKalendertag(a.BisDatum);
            return a;
        }

        /// <summary>
        /// All absences of the firm, newest start first, with dates reduced to calendar days before
        /// they are wrapped for binding.
        /// </summary>
        public async Task<ObservableCollection<HrAbwesenheit>> GetAbwesenheitenAsync()
        {
            var response = await _db.Client.From<HrAbwesenheit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.VonDatum, Constants.Ordering.Descending)
                .Get();
            response.Models.ForEach(a => MitKalendertagen(a));
            return new ObservableCollection<HrAbwesenheit>(response.Models);
        }

        /// <summary>
        /// Same conversion for one employee's absences, newest start first, as a plain list.
        /// </summary>
        public async Task<List<HrAbwesenheit>> GetAbwesenheitenByMitarbeiterAsync(int mitarbeiterId)
        {
            var response = await _db.Client.From<HrAbwesenheit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.VonDatum, Constants.Ordering.Descending)
                .Get();
            response.Models.ForEach(a => MitKalendertagen(a));
            return response.Models;
        }

        /// <summary>
        /// Keeps absences that overlap the range: one that starts on or before bis and ends on or
        /// after von. Example: an absence from day 3 to day 5 and a range from day 5 to day 10 give
        /// 3 &lt;= 10 and 5 &gt;= 5, so it is included; comparisons run on the calendar days set by
        /// MitKalendertagen.
        /// </summary>
        public async Task<List<HrAbwesenheit>> GetAbwesenheitenByRangeAsync(DateTime von, DateTime bis)
        {
            var response = await _db.Client.From<HrAbwesenheit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.VonDatum, Constants.Ordering.Ascending)
                .Get();
            response.Models.ForEach(a => MitKalendertagen(a));
            return response.Models.FindAll(x => x.VonDatum.Date <= bis.Date && x.BisDatum.Date >= von.Date);
        }

        /// <summary>
        /// Overwrites the caller's VonDatum and BisDatum with their noon-UTC storage form, so the
        /// passed object holds that form after the call; the returned row holds calendar days
        /// again. The audit times here use local DateTime.Now.
        /// </summary>
        public async Task<HrAbwesenheit> AddAbwesenheitAsync(HrAbwesenheit abwesenheit)
        {
            abwesenheit.Firma_Id = FirmaId;
            abwesenheit.ErstelltAm = DateTime.Now;
            abwesenheit.GeaendertAm = DateTime.Now;
            abwesenheit.VonDatum = AlsSpeicherzeitpunkt(abwesenheit.VonDatum);
            abwesenheit.BisDatum = AlsSpeicherzeitpunkt(abwesenheit.BisDatum);
            var response = await _db.Client.From<HrAbwesenheit>().Insert(abwesenheit);
            return MitKalendertagen(response.Models[0]);
        }

        /// <summary>
        /// Converts the dates the same way as the insert before the update, so an absence read with
        /// calendar days and saved again is stored at noon UTC once more.
        /// </summary>
        public async Task<HrAbwesenheit> UpdateAbwesenheitAsync(HrAbwesenheit abwesenheit)
        {
            abwesenheit.GeaendertAm = DateTime.Now;
            abwesenheit.VonDatum = AlsSpeicherzeitpunkt(abwesenheit.VonDatum);
            abwesenheit.BisDatum = AlsSpeicherzeitpunkt(abwesenheit.BisDatum);
            var response = await _db.Client.From<HrAbwesenheit>().Update(abwesenheit);
            return MitKalendertagen(response.Models[0]);
        }

        /// <summary>
        /// Deletes a single absence; linked approvals are left untouched here, unlike in
        /// DeleteAbwesenheitenByArtAsync.
        /// </summary>
        public async Task DeleteAbwesenheitAsync(int id)
        {
            await _db.Client.From<HrAbwesenheit>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Removes every absence of the firm in one request, approvals not included.
        /// </summary>
        public async Task DeleteAllAbwesenheitenAsync()
        {
            await _db.Client.From<HrAbwesenheit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Deletes all absences whose Art is in the given set, together with their approvals. All
        /// absences and all approvals of the firm are loaded and matched in memory, then each match
        /// is deleted by its own request, so the number of requests grows with the number of hits.
        /// </summary>
        public async Task DeleteAbwesenheitenByArtAsync(IReadOnlyCollection<AbwesenheitArt> arten)
        {
            // Null or empty input returns without any database call.
            if (arten == null || arten.Count == 0) return;
            var response = await _db.Client.From<HrAbwesenheit>().Where(x => x.Firma_Id == FirmaId).Get();
            var artSet = new HashSet<AbwesenheitArt>(arten);
            var betroffene = response.Models.Where(a => artSet.Contains(a.Art)).Select(a => a.Id).ToList();
            // When no absence has a requested Art, no approvals are loaded or deleted.
            if (betroffene.Count == 0) return;
            var idSet = new HashSet<int>(betroffene);
            // Genehmigungen zuerst löschen
            var gResponse = await _db.Client.From<HrGenehmigung>().Where(x => x.Firma_Id == FirmaId).Get();
            // Only approvals of type Abwesenheit are matched, since ReferenzId alone does not tell
            // which table the reference points to.
            foreach (var g in gResponse.Models)
            {
                if (g.Typ == GenehmigungsTyp.Abwesenheit && idSet.Contains(g.ReferenzId))
                {
                    await _db.Client.From<HrGenehmigung>().Where(x => x.Id == g.Id).Where(x => x.Firma_Id == FirmaId).Delete();
                }
            }
            // Absences are deleted only after the loop above has removed every matching approval.
            foreach (var id in betroffene)
            {
                await _db.Client.From<HrAbwesenheit>().Where(x => x.Id == id).Where(x => x.Firma_Id == FirmaId).Delete();
            }
        }

        /// <summary>
        /// An employee's change log, newest change first.
        /// </summary>
        public async Task<List<HrAenderungsProtokoll>> GetProtokollAsync(int mitarbeiterId)
        {
            var response = await _db.Client.From<HrAenderungsProtokoll>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.GeaendertAm, Constants.Ordering.Descending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// GeaendertAm is overwritten with the local time of the call, so any value the caller put
        /// there is lost.
        /// </summary>
        public async Task<HrAenderungsProtokoll> AddProtokollAsync(HrAenderungsProtokoll eintrag)
        {
            eintrag.Firma_Id = FirmaId;
            eintrag.GeaendertAm = DateTime.Now;
            var response = await _db.Client.From<HrAenderungsProtokoll>().Insert(eintrag);
            return response.Models[0];
        }

        /// <summary>
        /// All approvals of the firm, newest first.
        /// </summary>
        public async Task<List<HrGenehmigung>> GetGenehmigungenAsync()
        {
            var response = await _db.Client.From<HrGenehmigung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.ErstelltAm, Constants.Ordering.Descending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Status is filtered on the server, so only open requests are transferred.
        /// </summary>
        public async Task<List<HrGenehmigung>> GetOffeneGenehmigungenAsync()
        {
            var response = await _db.Client.From<HrGenehmigung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Status == GenehmigungsStatus.Offen)
                .Order(x => x.ErstelltAm, Constants.Ordering.Descending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// One employee's approvals of every type, newest first.
        /// </summary>
        public async Task<List<HrGenehmigung>> GetGenehmigungenByMitarbeiterAsync(int mitarbeiterId)
        {
            var response = await _db.Client.From<HrGenehmigung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.ErstelltAm, Constants.Ordering.Descending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Sets firm and local creation time, inserts, and returns the stored row.
        /// </summary>
        public async Task<HrGenehmigung> AddGenehmigungAsync(HrGenehmigung genehmigung)
        {
            genehmigung.Firma_Id = FirmaId;
            genehmigung.ErstelltAm = DateTime.Now;
            var response = await _db.Client.From<HrGenehmigung>().Insert(genehmigung);
            return response.Models[0];
        }

        /// <summary>
        /// Sends the approval as it stands, matched by primary key; nothing is stamped.
        /// </summary>
        public async Task<HrGenehmigung> UpdateGenehmigungAsync(HrGenehmigung genehmigung)
        {
            var response = await _db.Client.From<HrGenehmigung>().Update(genehmigung);
            return response.Models[0];
        }

        /// <summary>
        /// Deletes one approval within the firm.
        /// </summary>
        public async Task DeleteGenehmigungAsync(int id)
        {
            await _db.Client.From<HrGenehmigung>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Deletes the approvals that point at one referenced record of the given type; the type is
        /// compared through a raw filter on the typ column using the enum's integer value.
        /// </summary>
        public async Task DeleteGenehmigungenByReferenzAsync(int referenzId, GenehmigungsTyp typ)
        {
            await _db.Client.From<HrGenehmigung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.ReferenzId == referenzId)
                .Filter("typ", Constants.Operator.Equals, (int)typ)
                .Delete();
        }

        /// <summary>
        /// Settings are looked up by firm only; if more than one row exists, the first returned is
        /// used, with no order set.
        /// </summary>
        public async Task<HrEinstellungen?> GetHrEinstellungenAsync()
        {
            var response = await _db.Client.From<HrEinstellungen>()
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        /// <summary>
        /// An Id above 0 means the settings row already exists and is updated; 0 or less inserts a
        /// new row, and the returned row carries the id to use on the next save.
        /// </summary>
        public async Task<HrEinstellungen> SaveHrEinstellungenAsync(HrEinstellungen einstellungen)
        {
            einstellungen.Firma_Id = FirmaId;
            einstellungen.GeaendertAm = DateTime.Now;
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

        /// <summary>
        /// One employee's balances for a year, ordered by month; months without a row are simply
        /// absent from the list.
        /// </summary>
        public async Task<List<HrMonatssaldo>> GetMonatssaldenAsync(int mitarbeiterId, int jahr)
        {
            var response = await _db.Client.From<HrMonatssaldo>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Where(x => x.Jahr == jahr)
                .Order(x => x.Monat, Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Returns the balance for one employee and month, or null when none has been saved yet.
        /// </summary>
        public async Task<HrMonatssaldo?> GetMonatssaldoAsync(int mitarbeiterId, int jahr, int monat)
        {
            var response = await _db.Client.From<HrMonatssaldo>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Where(x => x.Jahr == jahr)
                .Where(x => x.Monat == monat)
                .Get();
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        /// <summary>
        /// Same Id test as SaveHrEinstellungenAsync; ErstelltAm is reset to the local time on every
        /// save, the update path included.
        /// </summary>
        public async Task<HrMonatssaldo> SaveMonatssaldoAsync(HrMonatssaldo saldo)
        {
            saldo.Firma_Id = FirmaId;
            saldo.ErstelltAm = DateTime.Now;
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

        /// <summary>
        /// All employees' balances for one month, ordered by employee id.
        /// </summary>
        public async Task<List<HrMonatssaldo>> GetAllMonatssaldenAsync(int jahr, int monat)
        {
            var response = await _db.Client.From<HrMonatssaldo>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Jahr == jahr)
                .Where(x => x.Monat == monat)
                .Order(x => x.MitarbeiterId, Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// All field-duty entries of the firm, latest start first.
        /// </summary>
        public async Task<List<HrAussendienst>> GetAussendienstAsync()
        {
            var response = await _db.Client.From<HrAussendienst>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.VonDatum, Constants.Ordering.Descending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// One employee's field-duty entries, latest start first.
        /// </summary>
        public async Task<List<HrAussendienst>> GetAussendienstByMitarbeiterAsync(int mitarbeiterId)
        {
            var response = await _db.Client.From<HrAussendienst>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.VonDatum, Constants.Ordering.Descending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Overlap test like GetAbwesenheitenByRangeAsync, but the stored dates are turned into
        /// local time before their day is taken; values of Unspecified kind are treated as UTC by
        /// ToLocalTime.
        /// </summary>
        public async Task<List<HrAussendienst>> GetAussendienstByRangeAsync(DateTime von, DateTime bis)
        {
            var response = await _db.Client.From<HrAussendienst>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.VonDatum, Constants.Ordering.Ascending)
                .Get();
            return response.Models.FindAll(x =>
                x.VonDatum.ToLocalTime().Date <= bis.Date && x.BisDatum.ToLocalTime().Date >= von.Date);
        }

        /// <summary>
        /// Stamps firm and both local timestamps, inserts, and returns the stored row; the dates
        /// themselves are sent unchanged.
        /// </summary>
        public async Task<HrAussendienst> AddAussendienstAsync(HrAussendienst eintrag)
        {
            eintrag.Firma_Id = FirmaId;
            eintrag.ErstelltAm = DateTime.Now;
            eintrag.GeaendertAm = DateTime.Now;
            var response = await _db.Client.From<HrAussendienst>().Insert(eintrag);
            return response.Models[0];
        }

        /// <summary>
        /// Refreshes GeaendertAm with local time and updates by primary key.
        /// </summary>
        public async Task<HrAussendienst> UpdateAussendienstAsync(HrAussendienst eintrag)
        {
            eintrag.GeaendertAm = DateTime.Now;
            var response = await _db.Client.From<HrAussendienst>().Update(eintrag);
            return response.Models[0];
        }

        /// <summary>
        /// Deletes one field-duty entry within the firm.
        /// </summary>
        public async Task DeleteAussendienstAsync(int id)
        {
            await _db.Client.From<HrAussendienst>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ── Mitarbeiter-Dokumente ─────────────────────────────────────
        public async Task<List<HrMitarbeiterDokument>> GetMitarbeiterDokumenteAsync(int mitarbeiterId)
        {
            // One employee's documents, most recently uploaded first.
            var response = await _db.Client.From<HrMitarbeiterDokument>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.HochgeladenAm, Constants.Ordering.Descending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// All documents of the firm, in no particular order.
        /// </summary>
        public async Task<List<HrMitarbeiterDokument>> GetAlleMitarbeiterDokumenteAsync()
        {
            var response = await _db.Client.From<HrMitarbeiterDokument>()
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// HochgeladenAm is set to the local time of the call before the insert.
        /// </summary>
        public async Task<HrMitarbeiterDokument> AddMitarbeiterDokumentAsync(HrMitarbeiterDokument dok)
        {
            dok.Firma_Id = FirmaId;
            dok.HochgeladenAm = DateTime.Now;
            var response = await _db.Client.From<HrMitarbeiterDokument>().Insert(dok);
            return response.Models[0];
        }

        /// <summary>
        /// Sends the document row unchanged apart from what the caller set, matched by primary key.
        /// </summary>
        public async Task<HrMitarbeiterDokument> UpdateMitarbeiterDokumentAsync(HrMitarbeiterDokument dok)
        {
            var response = await _db.Client.From<HrMitarbeiterDokument>().Update(dok);
            return response.Models[0];
        }

        /// <summary>
        /// Deletes the document row within the firm.
        /// </summary>
        public async Task DeleteMitarbeiterDokumentAsync(int id)
        {
            await _db.Client.From<HrMitarbeiterDokument>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ── Dokument-Felder: Vorlagen ───────────────────────────────
        public async Task<List<HrDokumentFeldVorlage>> GetDokumentFeldVorlagenAsync(int mitarbeiterId)
        {
            // The hidden template ids are fetched first, so they can be dropped from the template
            // list below.
            var ausgeblendet = await GetAusgeblendeteDokumentFeldVorlageIdsAsync(mitarbeiterId);
            var vorlagen = await _db.Client.From<HrDokumentFeldVorlage>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.SortOrder, Constants.Ordering.Ascending)
                .Get();
            // A template is kept when it applies to all employees or is bound to this one, and is
            // not hidden for this one. The list is sorted again in memory by SortOrder and then by
            // Name, so equal SortOrder values come out alphabetically: templates "B" and "A", both
            // with SortOrder 1, give A before B.
            return vorlagen.Models
                .Where(v => (v.IstFuerAlle || v.MitarbeiterId == mitarbeiterId) && !ausgeblendet.Contains(v.Id))
                .OrderBy(v => v.SortOrder)
                .ThenBy(v => v.Name)
                .ToList();
        }

        /// <summary>
        /// Every template of the firm, hidden or not and for any employee, in the same
        /// SortOrder-then-Name order.
        /// </summary>
        public async Task<List<HrDokumentFeldVorlage>> GetAlleDokumentFeldVorlagenAsync()
        {
            var vorlagen = await _db.Client.From<HrDokumentFeldVorlage>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.SortOrder, Constants.Ordering.Ascending)
                .Get();
            return vorlagen.Models
                .OrderBy(v => v.SortOrder)
                .ThenBy(v => v.Name)
                .ToList();
        }

        /// <summary>
        /// Returns null when the id does not exist or belongs to another firm.
        /// </summary>
        public async Task<HrDokumentFeldVorlage?> GetDokumentFeldVorlageByIdAsync(int id)
        {
            var response = await _db.Client.From<HrDokumentFeldVorlage>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        /// <summary>
        /// Counts by loading all template rows of the firm and taking the list size.
        /// </summary>
        public async Task<int> CountDokumentFeldVorlagenAsync()
        {
            var response = await _db.Client.From<HrDokumentFeldVorlage>()
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models.Count;
        }

        /// <summary>
        /// Only the firm id is stamped; the template has no timestamps set here.
        /// </summary>
        public async Task<HrDokumentFeldVorlage> AddDokumentFeldVorlageAsync(HrDokumentFeldVorlage vorlage)
        {
            vorlage.Firma_Id = FirmaId;
            var response = await _db.Client.From<HrDokumentFeldVorlage>().Insert(vorlage);
            return response.Models[0];
        }

        /// <summary>
        /// Deletes one template; hiding rows that point to it are not removed here.
        /// </summary>
        public async Task DeleteDokumentFeldVorlageAsync(int id)
        {
            await _db.Client.From<HrDokumentFeldVorlage>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Removes every template of the firm in one request.
        /// </summary>
        public async Task DeleteAlleDokumentFeldVorlagenAsync()
        {
            await _db.Client.From<HrDokumentFeldVorlage>()
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Returns the template ids hidden for one employee; duplicates collapse in the set, and no
        /// rows give an empty set.
        /// </summary>
        public async Task<HashSet<int>> GetAusgeblendeteDokumentFeldVorlageIdsAsync(int mitarbeiterId)
        {
            var response = await _db.Client.From<HrDokumentFeldAusblendung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Get();
            return response.Models.Select(x => x.VorlageId).ToHashSet();
        }

        /// <summary>
        /// Hides a template for one employee; when the pair is already recorded, the method returns
        /// without inserting, so repeated calls leave a single row.
        /// </summary>
        public async Task AddDokumentFeldAusblendungAsync(int mitarbeiterId, int vorlageId)
        {
            var response = await _db.Client.From<HrDokumentFeldAusblendung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Where(x => x.VorlageId == vorlageId)
                .Get();
            if (response.Models.Count > 0)
                return;

            await _db.Client.From<HrDokumentFeldAusblendung>().Insert(new HrDokumentFeldAusblendung
            {
                Firma_Id = FirmaId,
                MitarbeiterId = mitarbeiterId,
                VorlageId = vorlageId
            });
        }

        // ── Mitarbeiter-Eigentum ──────────────────────────────────────
        public async Task<List<HrMitarbeiterEigentum>> GetMitarbeiterEigentumAsync(int mitarbeiterId)
        {
            // One employee's property entries, in server order.
            var response = await _db.Client.From<HrMitarbeiterEigentum>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Stamps firm and local creation time before inserting.
        /// </summary>
        public async Task<HrMitarbeiterEigentum> AddMitarbeiterEigentumAsync(HrMitarbeiterEigentum eintrag)
        {
            eintrag.Firma_Id = FirmaId;
            eintrag.ErstelltAm = DateTime.Now;
            var response = await _db.Client.From<HrMitarbeiterEigentum>().Insert(eintrag);
            return response.Models[0];
        }

        /// <summary>
        /// Updates by primary key; no timestamp is touched.
        /// </summary>
        public async Task<HrMitarbeiterEigentum> UpdateMitarbeiterEigentumAsync(HrMitarbeiterEigentum eintrag)
        {
            var response = await _db.Client.From<HrMitarbeiterEigentum>().Update(eintrag);
            return response.Models[0];
        }

        /// <summary>
        /// Deletes one property entry within the firm.
        /// </summary>
        public async Task DeleteMitarbeiterEigentumAsync(int id)
        {
            await _db.Client.From<HrMitarbeiterEigentum>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ── Mitarbeiter-Qualifikation ─────────────────────────────────
        public async Task<List<HrMitarbeiterQualifikation>> GetMitarbeiterQualifikationenAsync(int mitarbeiterId)
        {
            // One employee's qualifications, in server order.
            var response = await _db.Client.From<HrMitarbeiterQualifikation>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Stamps firm and local creation time before inserting.
        /// </summary>
        public async Task<HrMitarbeiterQualifikation> AddMitarbeiterQualifikationAsync(HrMitarbeiterQualifikation eintrag)
        {
            eintrag.Firma_Id = FirmaId;
            eintrag.ErstelltAm = DateTime.Now;
            var response = await _db.Client.From<HrMitarbeiterQualifikation>().Insert(eintrag);
            return response.Models[0];
        }

        /// <summary>
        /// Updates by primary key; no timestamp is touched.
        /// </summary>
        public async Task<HrMitarbeiterQualifikation> UpdateMitarbeiterQualifikationAsync(HrMitarbeiterQualifikation eintrag)
        {
            var response = await _db.Client.From<HrMitarbeiterQualifikation>().Update(eintrag);
            return response.Models[0];
        }

        /// <summary>
        /// Deletes one qualification within the firm.
        /// </summary>
        public async Task DeleteMitarbeiterQualifikationAsync(int id)
        {
            await _db.Client.From<HrMitarbeiterQualifikation>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ── Mitarbeiter-Bemerkung ────────────────────────────────────
        public async Task<List<HrMitarbeiterBemerkung>> GetMitarbeiterBemerkungenAsync(int mitarbeiterId)
        {
            // Ordered by WichtigkeitInt, highest first, so the most important remarks come first.
            var response = await _db.Client.From<HrMitarbeiterBemerkung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.WichtigkeitInt, Constants.Ordering.Descending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// All remarks of the firm, unordered.
        /// </summary>
        public async Task<List<HrMitarbeiterBemerkung>> GetAlleMitarbeiterBemerkungenAsync()
        {
            var response = await _db.Client.From<HrMitarbeiterBemerkung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Unlike the entries above, remarks get UTC timestamps, both from the same clock.
        /// </summary>
        public async Task<HrMitarbeiterBemerkung> AddMitarbeiterBemerkungAsync(HrMitarbeiterBemerkung eintrag)
        {
            eintrag.Firma_Id = FirmaId;
            eintrag.ErstelltAm = DateTime.UtcNow;
            eintrag.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrMitarbeiterBemerkung>().Insert(eintrag);
            return response.Models[0];
        }

        /// <summary>
        /// Refreshes GeaendertAm in UTC and updates by primary key.
        /// </summary>
        public async Task<HrMitarbeiterBemerkung> UpdateMitarbeiterBemerkungAsync(HrMitarbeiterBemerkung eintrag)
        {
            eintrag.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrMitarbeiterBemerkung>().Update(eintrag);
            return response.Models[0];
        }

        public async Task DeleteMitarbeiterBemerkungAsync(int id)
        {
            await _db.Client.From<HrMitarbeiterBemerkung>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ── Arbeitsort ────────────────────────────────────────────────
        public async Task<HrArbeitsortEinstellung?> GetArbeitsortEinstellungAsync(int mitarbeiterId)
        {
            // Each employee is expected to have at most one setting; the first row is returned, or
            // null when none exists.
            var response = await _db.Client.From<HrArbeitsortEinstellung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Get();
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        /// <summary>
        /// Inserts a new work-location setting with firm and UTC timestamps set.
        /// </summary>
        public async Task<HrArbeitsortEinstellung> AddArbeitsortEinstellungAsync(HrArbeitsortEinstellung eintrag)
        {
            eintrag.Firma_Id = FirmaId;
            eintrag.ErstelltAm = DateTime.UtcNow;
            eintrag.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrArbeitsortEinstellung>().Insert(eintrag);
            return response.Models[0];
        }

        /// <summary>
        /// Refreshes GeaendertAm in UTC and updates by primary key.
        /// </summary>
        public async Task<HrArbeitsortEinstellung> UpdateArbeitsortEinstellungAsync(HrArbeitsortEinstellung eintrag)
        {
            eintrag.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrArbeitsortEinstellung>().Update(eintrag);
            return response.Models[0];
        }

        public async Task<List<HrWochenplan>> GetWochenplanAsync(int mitarbeiterId)
        {
            // One employee's weekly plan rows, ordered by Wochentag on the server.
            var response = await _db.Client.From<HrWochenplan>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.Wochentag, Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Stamps firm and both UTC timestamps before inserting.
        /// </summary>
        public async Task<HrWochenplan> AddWochenplanAsync(HrWochenplan eintrag)
        {
            eintrag.Firma_Id = FirmaId;
            eintrag.ErstelltAm = DateTime.UtcNow;
            eintrag.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrWochenplan>().Insert(eintrag);
            return response.Models[0];
        }

        /// <summary>
        /// Refreshes GeaendertAm in UTC and updates by primary key.
        /// </summary>
        public async Task<HrWochenplan> UpdateWochenplanAsync(HrWochenplan eintrag)
        {
            eintrag.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrWochenplan>().Update(eintrag);
            return response.Models[0];
        }

        /// <summary>
        /// Deletes one weekly-plan row within the firm.
        /// </summary>
        public async Task DeleteWochenplanAsync(int id)
        {
            await _db.Client.From<HrWochenplan>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// One employee's work-location deviations, newest date first.
        /// </summary>
        public async Task<List<HrArbeitsortAbweichung>> GetArbeitsortAbweichungenAsync(int mitarbeiterId)
        {
            var response = await _db.Client.From<HrArbeitsortAbweichung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Order(x => x.Datum, Constants.Ordering.Descending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Unlike bookings and breaks, the date range is applied on the server, with both bounds
        /// cut to midnight of their day.
        /// </summary>
        public async Task<List<HrArbeitsortAbweichung>> GetArbeitsortAbweichungenByRangeAsync(DateTime von, DateTime bis)
        {
            var response = await _db.Client.From<HrArbeitsortAbweichung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Datum >= von.Date)
                .Where(x => x.Datum <= bis.Date)
                .Order(x => x.Datum, Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Stamps firm and UTC timestamps before inserting.
        /// </summary>
        public async Task<HrArbeitsortAbweichung> AddArbeitsortAbweichungAsync(HrArbeitsortAbweichung eintrag)
        {
            eintrag.Firma_Id = FirmaId;
            eintrag.ErstelltAm = DateTime.UtcNow;
            eintrag.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrArbeitsortAbweichung>().Insert(eintrag);
            return response.Models[0];
        }

        /// <summary>
        /// Refreshes GeaendertAm in UTC and updates by primary key.
        /// </summary>
        public async Task<HrArbeitsortAbweichung> UpdateArbeitsortAbweichungAsync(HrArbeitsortAbweichung eintrag)
        {
            eintrag.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrArbeitsortAbweichung>().Update(eintrag);
            return response.Models[0];
        }

        /// <summary>
        /// Deletes one deviation within the firm.
        /// </summary>
        public async Task DeleteArbeitsortAbweichungAsync(int id)
        {
            await _db.Client.From<HrArbeitsortAbweichung>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ── Schicht-Vorlagen ─────────────────────────────────────────
        public async Task<List<HrSchichtVorlage>> GetSchichtVorlagenAsync()
        {
            // Only active templates are returned, so templates switched off by
            // DeleteSchichtVorlageAsync disappear from this list.
            var response = await _db.Client.From<HrSchichtVorlage>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Aktiv == true)
                .Order(x => x.SortOrder, Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Stamps firm and UTC timestamps before inserting.
        /// </summary>
        public async Task<HrSchichtVorlage> AddSchichtVorlageAsync(HrSchichtVorlage vorlage)
        {
            vorlage.Firma_Id = FirmaId;
            vorlage.ErstelltAm = DateTime.UtcNow;
            vorlage.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrSchichtVorlage>().Insert(vorlage);
            return response.Models[0];
        }

        /// <summary>
        /// Refreshes GeaendertAm in UTC and updates by primary key.
        /// </summary>
        public async Task<HrSchichtVorlage> UpdateSchichtVorlageAsync(HrSchichtVorlage vorlage)
        {
            vorlage.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrSchichtVorlage>().Update(vorlage);
            return response.Models[0];
        }

        /// <summary>
        /// Does not remove the row: the template is loaded, marked inactive and written back, so
        /// data that names it keeps its reference.
        /// </summary>
        public async Task DeleteSchichtVorlageAsync(int id)
        {
            var eintrag = await _db.Client.From<HrSchichtVorlage>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Single();
            eintrag.Aktiv = false;
            eintrag.GeaendertAm = DateTime.UtcNow;
            await _db.Client.From<HrSchichtVorlage>().Update(eintrag);
        }

        /// <summary>
        /// Counts how many weekly-plan rows name each shift, ignoring case and skipping blank
        /// entries and the "—" value. Example: rows "Früh", "früh" and "—" give one entry with
        /// count 2, keyed by the spelling met first; lookups in the result also ignore case.
        /// </summary>
        public async Task<Dictionary<string, int>> GetSchichtVerwendungAsync()
        {
            var response = await _db.Client.From<HrWochenplan>()
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models
                .Where(w => !string.IsNullOrWhiteSpace(w.Schicht) && w.Schicht != "—")
                .GroupBy(w => w.Schicht, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loads every weekly plan of the firm and sorts in memory by employee, then Woche, then
        /// Wochentag.
        /// </summary>
        public async Task<List<HrWochenplan>> GetAlleWochenplaeneAsync()
        {
            var response = await _db.Client.From<HrWochenplan>()
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models
                .OrderBy(w => w.MitarbeiterId)
                .ThenBy(w => w.Woche)
                .ThenBy(w => w.Wochentag)
                .ToList();
        }

        /// <summary>
        /// Shift assignments of all employees with Datum between the midnights of von and bis,
        /// filtered on the server and ordered by date.
        /// </summary>
        public async Task<List<HrSchichtZuweisung>> GetSchichtZuweisungenByRangeAsync(DateTime von, DateTime bis)
        {
            var response = await _db.Client.From<HrSchichtZuweisung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Datum >= von.Date)
                .Where(x => x.Datum <= bis.Date)
                .Order(x => x.Datum, Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Only assignments that carry a machine id, across all dates, oldest first.
        /// </summary>
        public async Task<List<HrSchichtZuweisung>> GetMaschinenBesetzungenAsync()
        {
            var response = await _db.Client.From<HrSchichtZuweisung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MaschineId != null)
                .Order(x => x.Datum, Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Like the range query above, limited to one employee.
        /// </summary>
        public async Task<List<HrSchichtZuweisung>> GetSchichtZuweisungenByMitarbeiterAsync(int mitarbeiterId, DateTime von, DateTime bis)
        {
            var response = await _db.Client.From<HrSchichtZuweisung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Where(x => x.Datum >= von.Date)
                .Where(x => x.Datum <= bis.Date)
                .Order(x => x.Datum, Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Stamps firm and UTC timestamps before inserting.
        /// </summary>
        public async Task<HrSchichtZuweisung> AddSchichtZuweisungAsync(HrSchichtZuweisung zuweisung)
        {
            zuweisung.Firma_Id = FirmaId;
            zuweisung.ErstelltAm = DateTime.UtcNow;
            zuweisung.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrSchichtZuweisung>().Insert(zuweisung);
            return response.Models[0];
        }

        /// <summary>
        /// Refreshes GeaendertAm in UTC and updates by primary key.
        /// </summary>
        public async Task<HrSchichtZuweisung> UpdateSchichtZuweisungAsync(HrSchichtZuweisung zuweisung)
        {
            zuweisung.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrSchichtZuweisung>().Update(zuweisung);
            return response.Models[0];
        }

        /// <summary>
        /// Deletes one assignment within the firm.
        /// </summary>
        public async Task DeleteSchichtZuweisungAsync(int id)
        {
            await _db.Client.From<HrSchichtZuweisung>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Removes every shift assignment of the firm in one request.
        /// </summary>
        public async Task DeleteAllSchichtZuweisungenAsync()
        {
            await _db.Client.From<HrSchichtZuweisung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Newest changes first, with at most max rows sent by the server; the default is 200.
        /// </summary>
        public async Task<List<HrPlanAenderung>> GetPlanAenderungenAsync(int max = 200)
        {
            var response = await _db.Client.From<HrPlanAenderung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.GeaendertAm, Constants.Ordering.Descending)
                .Limit(max)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// GeaendertAm is set in UTC here, and that is the field GetPlanAenderungenAsync sorts by.
        /// </summary>
        public async Task<HrPlanAenderung> AddPlanAenderungAsync(HrPlanAenderung eintrag)
        {
            eintrag.Firma_Id = FirmaId;
            eintrag.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<HrPlanAenderung>().Insert(eintrag);
            return response.Models[0];
        }
    }
}
