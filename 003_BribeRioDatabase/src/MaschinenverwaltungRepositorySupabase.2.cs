/*
 * Implements the machine-management repository interface on top of a Supabase/PostgREST client,
 * covering machines, categories, maintenance tasks, appointments, templates, repairs with route
 * cards and child rows, materials, spare parts, documents, history, custom fields, work plans,
 * work steps and terminal time bookings. Each method takes the client, the current company and the
 * current user from the shared DatabaseSupabase object at call time, so results depend on which
 * company is loaded there when the call runs. Reads and deletes mostly add a company-id filter,
 * and inserts stamp company, user and UTC timestamps onto the passed model before sending it.
 * Route-card, scrap and terminal bookings go through named server functions that receive the
 * company id as a parameter. Composite saves write the parent row first and then replace child
 * rows by deleting and re-inserting them, each step as its own request.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Exceptions;
using System.Collections.ObjectModel;

namespace BribeRio.Database
{
    /// <summary>
    /// Supabase-Repository für die Maschinenverwaltung. Alle Zugriffe
    /// sind auf die aktuelle Firma beschränkt.
    /// </summary>
    public class MaschinenverwaltungRepositorySupabase : Maschinenverwaltung.IMaschinenverwaltungRepository
    {
        /// <summary>
        /// Shared database object supplying the client plus the current company and user; it is
        /// consulted on every call rather than cached here, so switching company on it changes the
        /// scope of all later queries.
        /// </summary>
        private readonly DatabaseSupabase _db;

        public MaschinenverwaltungRepositorySupabase(DatabaseSupabase db)
        {
            // A null database object fails in the constructor rather than at the first query.
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Current company id, or 0 when no company model is loaded; with 0 the company filters
        /// only match rows whose company id is 0, and the server-function methods further down
        /// return early when it is 0 or less.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;
        /// <summary>
        /// Current user id, or Guid.Empty when no user-company link is set; it is written into
        /// User_Id when machines, maintenance tasks, appointments and repairs are inserted.
        /// </summary>
        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        // ── Maschine ────────────────────────────────────────────
        public async Task<ObservableCollection<Maschine>> GetMaschinenAsync()
        {
            // Loads every machine of the current company sorted by name ascending; the caller
            // receives a new ObservableCollection built from the returned list.
            var response = await _db.Client
                .From<Maschine>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.MaschinenName, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            return new ObservableCollection<Maschine>(response.Models);
        }

        public async Task<Maschine> GetMaschineByIdAsync(int id)
        {
            var response = await _db.Client
                .From<Maschine>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            // Both id and company filters must match, so an id from another company yields null
            // exactly like a missing id; the other lookup-by-id methods in this class follow the
            // same pattern.
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        public async Task<IReadOnlyList<Maschine>> SucheMaschinenAsync(string suchtext, int limit = 20)
        {
            // Blank or whitespace-only search text throws instead of returning every machine.
            if (string.IsNullOrWhiteSpace(suchtext))
                throw new ArgumentException("Der Suchtext darf nicht leer sein.", nameof(suchtext));
            // A limit outside 1 to 100 throws; the default of 20 lies inside the range.
            if (limit < 1 || limit > 100)
                throw new ArgumentOutOfRangeException(nameof(limit), "Das Limit muss zwischen 1 und 100 liegen.");

            // The trimmed text is wrapped in percent wildcards for ILIKE, e.g. '  Presse ' becomes
            // '%Presse%', which matches any value containing that text regardless of case.
            var muster = $"%{suchtext.Trim()}%";
            var response = await _db.Client
                .From<Maschine>()
                .Where(x => x.Firma_Id == FirmaId)
                .Or(new List<global::Supabase.Postgrest.Interfaces.IPostgrestQueryFilter>
                {
                    // The three ILIKE filters are OR-combined, so a hit in machine name, internal
                    // id or serial number is enough, while the company filter before them still
                    // applies as AND. These filters use the database column names, not the C#
                    // property names.
                    new global::Supabase.Postgrest.QueryFilter("maschinen_name", global::Supabase.Postgrest.Constants.Operator.ILike, muster),
                    new global::Supabase.Postgrest.QueryFilter("interne_id", global::Supabase.Postgrest.Constants.Operator.ILike, muster),
                    new global::Supabase.Postgrest.QueryFilter("seriennummer", global::Supabase.Postgrest.Constants.Operator.ILike, muster),
                })
                .Order(x => x.MaschinenName, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Limit(limit)
                .Get();
            return response.Models;
        }

        public async Task<Maschine> AddMaschineAsync(Maschine m)
        {
            // Company, user and both timestamps are overwritten on the caller's object itself, so
            // that object is changed even if the insert then fails.
            m.Firma_Id = FirmaId;
            m.User_Id = UserId;
            m.ErstelltAm = DateTime.UtcNow;
            m.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<Maschine>().Insert(m);
            // Returns the row the server sends back, carrying its generated id, not the object
            // that was passed in.
            return response.Models[0];
        }

        public async Task<Maschine> UpdateMaschineAsync(Maschine m)
        {
            // Only GeaendertAm is refreshed; company and user keep the values already on the
            // object, and the library addresses the row by the model's primary key.
            m.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<Maschine>().Update(m);
            return response.Models[0];
        }

        public async Task DeleteMaschineAsync(int id)
        {
            // Removes the row only when it belongs to the current company; a foreign or unknown id
            // simply matches nothing.
            await _db.Client.From<Maschine>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ── MaschineKategorie ───────────────────────────────────
        public async Task<List<MaschineKategorie>> GetKategorienAsync()
        {
            // Categories come back as a plain List sorted by name, not as an ObservableCollection
            // like machines.
            var response = await _db.Client
                .From<MaschineKategorie>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Name, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        public async Task<MaschineKategorie> AddKategorieAsync(MaschineKategorie k)
        {
            // Categories receive only company and creation time; there is no User_Id or
            // GeaendertAm stamping for them.
            k.Firma_Id = FirmaId;
            k.ErstelltAm = DateTime.UtcNow;
            var response = await _db.Client.From<MaschineKategorie>().Insert(k);
            return response.Models[0];
        }

        public async Task<MaschineKategorie> UpdateKategorieAsync(MaschineKategorie k)
        {
            // No timestamp is touched when a category is updated.
            var response = await _db.Client.From<MaschineKategorie>().Update(k);
            return response.Models[0];
        }

        public async Task DeleteKategorieAsync(int id)
        {
            await _db.Client.From<MaschineKategorie>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ── Wartungsaufgabe ─────────────────────────────────────
        public async Task<ObservableCollection<Wartungsaufgabe>> GetWartungsaufgabenAsync()
        {
            // Sorted by next due date ascending, so the soonest due task comes first.
            var response = await _db.Client
                .From<Wartungsaufgabe>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.NaechsterTermin, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            return new ObservableCollection<Wartungsaufgabe>(response.Models);
        }

        public async Task<List<Wartungsaufgabe>> GetWartungsaufgabenByMaschineAsync(int maschineId)
        {
            // Same ordering as the full list, narrowed to one machine within the current company.
            var response = await _db.Client
                .From<Wartungsaufgabe>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MaschineId == maschineId)
                .Order(x => x.NaechsterTermin, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        public async Task<Wartungsaufgabe> GetWartungsaufgabeByIdAsync(int id)
        {
            var response = await _db.Client
                .From<Wartungsaufgabe>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        public async Task<Wartungsaufgabe> AddWartungsaufgabeAsync(Wartungsaufgabe w)
        {
            w.Firma_Id = FirmaId;
            w.User_Id = UserId;
            w.ErstelltAm = DateTime.UtcNow;
            w.GeaendertAm = DateTime.UtcNow;
            // A task that has never been carried out gets its creation defaults before the insert;
            // a task with a known last execution is sent as the caller set it.
            if (w.LetzteDurchfuehrung == null)
            {
                w.ApplyAnlageDefaults();
            }
            // The insert response is used from here on, not the passed object.
            var response = await _db.Client.From<Wartungsaufgabe>().Insert(w);
            var gespeichert = response.Models[0];
            // The stored row is checked again: if it still has no last execution but
            // Wartungsaufgabe.IstOffen reports its status as not open, the defaults are applied
            // once more and written back.
            if (gespeichert.LetzteDurchfuehrung == null && !Wartungsaufgabe.IstOffen(gespeichert.Status))
            {
                gespeichert.ApplyAnlageDefaults();
                // The write-back goes through the normal update path, which also refreshes
                // GeaendertAm, and its result becomes the returned task.
                return await UpdateWartungsaufgabeAsync(gespeichert);
            }
            return gespeichert;
        }

        public async Task<Wartungsaufgabe> UpdateWartungsaufgabeAsync(Wartungsaufgabe w)
        {
            // Only the modification time is refreshed before the update by primary key.
            w.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<Wartungsaufgabe>().Update(w);
            return response.Models[0];
        }

        /// <summary>
        /// Löscht die Wartungsaufgabe.
        /// </summary>
        public async Task DeleteWartungsaufgabeAsync(int id)
        {
            await _db.Client.From<Wartungsaufgabe>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ── ObjektTermin ──────────────────────────────────────────
        public async Task<ObservableCollection<ObjektTermin>> GetObjektTermineAsync()
        {
            // Appointments of the company sorted by date ascending, earliest first.
            var response = await _db.Client
                .From<ObjektTermin>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Datum, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            return new ObservableCollection<ObjektTermin>(response.Models);
        }

        /// <summary>
        /// Alle Termine einer Maschine.
        /// In SQL-Ausdruck entspricht das
        /// <c>WHERE firma_id = ? AND maschine_id = ?</c>.
        /// </summary>
        public async Task<List<ObjektTermin>> GetObjektTermineByMaschineAsync(int maschineId)
        {
            var response = await _db.Client
                .From<ObjektTermin>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MaschineId == maschineId)
                .Order(x => x.Datum, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        public async Task<ObjektTermin> GetObjektTerminByIdAsync(int id)
        {
            // Returns null for unknown ids and for appointments of other companies alike.
            var response = await _db.Client
                .From<ObjektTermin>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        public async Task<ObjektTermin> AddObjektTerminAsync(ObjektTermin t)
        {
            // Appointments get company, user and both timestamps, like machines.
            t.Firma_Id = FirmaId;
            t.User_Id = UserId;
            t.ErstelltAm = DateTime.UtcNow;
            t.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<ObjektTermin>().Insert(t);
            return response.Models[0];
        }

        public async Task<ObjektTermin> UpdateObjektTerminAsync(ObjektTermin t)
        {
            t.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<ObjektTermin>().Update(t);
            return response.Models[0];
        }

        public async Task DeleteObjektTerminAsync(int id)
        {
            await _db.Client.From<ObjektTermin>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ── Wartungsvorlage ───────────────────────────────────────
        public async Task<List<Wartungsvorlage>> GetWartungsvorlagenAsync()
        {
            // Maintenance templates are returned sorted by name.
            var response = await _db.Client
                .From<Wartungsvorlage>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Name, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        public async Task<Wartungsvorlage> AddWartungsvorlageAsync(Wartungsvorlage v)
        {
            // Templates get company and creation time only.
            v.Firma_Id = FirmaId;
            v.ErstelltAm = DateTime.UtcNow;
            var response = await _db.Client.From<Wartungsvorlage>().Insert(v);
            return response.Models[0];
        }

        public async Task<Wartungsvorlage> UpdateWartungsvorlageAsync(Wartungsvorlage v)
        {
            // Updates leave every timestamp unchanged.
            var response = await _db.Client.From<Wartungsvorlage>().Update(v);
            return response.Models[0];
        }

        /// <summary>
        /// Löscht die Vorlage.
        /// </summary>
        public async Task DeleteWartungsvorlageAsync(int id)
        {
            await _db.Client.From<Wartungsvorlage>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ── Reparatur ────────────────────────────────────────────────
        public async Task<ObservableCollection<Reparatur>> GetReparaturenAsync()
        {
            // Repairs are ordered newest report first by GemeldetAm descending. Soft-deleted
            // repairs are included, so callers that need only live repairs filter on IstGeloescht
            // themselves, as the billing and planning methods below do.
            var response = await _db.Client
                .From<Reparatur>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.GemeldetAm, global::Supabase.Postgrest.Constants.Ordering.Descending)
                .Get();
            return new ObservableCollection<Reparatur>(response.Models);
        }

        public async Task<List<Reparatur>> GetReparaturenByMaschineAsync(int maschineId)
        {
            // Same newest-first ordering, narrowed to one machine; soft-deleted repairs are
            // included here as well.
            var response = await _db.Client
                .From<Reparatur>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MaschineId == maschineId)
                .Order(x => x.GemeldetAm, global::Supabase.Postgrest.Constants.Ordering.Descending)
                .Get();
            return response.Models;
        }

        public async Task<List<Reparatur>> GetReparaturenByQuelleDokumentAsync(int dokumentId)
        {
            // Filters by the raw column quelle_dokument_id and sorts by id ascending.
            var response = await _db.Client
                .From<Reparatur>()
                .Where(x => x.Firma_Id == FirmaId)
                .Filter("quelle_dokument_id", global::Supabase.Postgrest.Constants.Operator.Equals, dokumentId)
                .Order(x => x.Id, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        public async Task<List<string>> GetLaufkartenNummernAsync(int jahr)
        {
            // Reads route-card rows, not repairs, for the given year and company, and returns only
            // their non-blank numbers; no ordering is requested and duplicates are not removed.
            var response = await _db.Client
                .From<ReparaturLaufkarte>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Jahr == jahr)
                .Get();
            return response.Models
                .Select(k => k.LaufkartenNr)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToList();
        }

        public async Task<List<string>> GetReparaturOrdnerAsync()
        {
            // Loads every repair of the company, including soft-deleted ones, and builds the
            // folder list in memory: blank folders are dropped, duplicates removed with the
            // default case-sensitive comparison, then the rest sorted ignoring case, so 'Halle'
            // and 'halle' both remain and end up next to each other.
            var alle = await GetReparaturenAsync();
            return alle
                .Select(r => r.Ordner)
                .Where(o => !string.IsNullOrWhiteSpace(o))
                .Distinct()
                .OrderBy(o => o, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public async Task<Reparatur> GetReparaturByIdAsync(int id)
        {
            var response = await _db.Client
                .From<Reparatur>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        public async Task<Reparatur> GetReparaturByLaufkartenNrAsync(string laufkartenNr)
        {
            // Blank input returns null without a query.
            if (string.IsNullOrWhiteSpace(laufkartenNr)) return null;
            // Normalized to trimmed upper case, e.g. ' rep-12 ' becomes 'REP-12', the same form
            // this class writes when storing route-card numbers.
            laufkartenNr = NormalisiereLaufkartenNr(laufkartenNr);
            var response = await _db.Client
                .From<ReparaturLaufkarte>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.LaufkartenNr == laufkartenNr.Trim())
                .Get();
            // Exactly one matching route card is required; zero or several matches give null,
            // otherwise the linked repair is loaded by id, which applies the company filter a
            // second time.
            return response.Models.Count == 1
                ? await GetReparaturByIdAsync(response.Models[0].ReparaturId)
                : null;
        }

        public async Task<Reparatur> GetReparaturByLaufkartenLfdNrAsync(int jahr, int lfdNr)
        {
            // A non-positive year or running number returns null without querying.
            if (jahr <= 0 || lfdNr <= 0) return null;
            var response = await _db.Client
                .From<ReparaturLaufkarte>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Jahr == jahr)
                .Where(x => x.LfdNr == lfdNr)
                .Get();
            // As with the number lookup, only a single unambiguous route card leads to loading its
            // repair.
            return response.Models.Count == 1
                ? await GetReparaturByIdAsync(response.Models[0].ReparaturId)
                : null;
        }

        public async Task<ReparaturLaufkarte> GetLaufkarteByNummerAsync(string laufkartenNr)
        {
            if (string.IsNullOrWhiteSpace(laufkartenNr)) return null;
            // Uses the same normalization as the repair lookup so both methods find the same
            // cards.
            var nummer = NormalisiereLaufkartenNr(laufkartenNr);
            var response = await _db.Client
                .From<ReparaturLaufkarte>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.LaufkartenNr == nummer)
                .Get();
            // Returns the route-card row itself rather than the repair, and again null unless
            // exactly one row matches.
            return response.Models.Count == 1 ? response.Models[0] : null;
        }

        public async Task<ReparaturLaufkarte> GetLaufkarteByLfdNrAsync(int jahr, int lfdNr)
        {
            // Invalid year or running number short-circuits to null.
            if (jahr <= 0 || lfdNr <= 0) return null;
            var response = await _db.Client
                .From<ReparaturLaufkarte>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Jahr == jahr)
                .Where(x => x.LfdNr == lfdNr)
                .Get();
            // Null for zero or several matches; otherwise the single route card.
            return response.Models.Count == 1 ? response.Models[0] : null;
        }

        public async Task<bool> SetLaufkartenNummerWennLeerAsync(int reparaturId, string laufkartenNr)
        {
            // Returns false without calling the server when the repair id is not positive, no
            // company is loaded or the number is blank.
            if (reparaturId <= 0 || FirmaId <= 0 || string.IsNullOrWhiteSpace(laufkartenNr)) return false;
            // Delegates to the server function with the normalized number; the company id travels
            // as an explicit parameter instead of a query filter.
            var result = await _db.Client.Rpc(
                "mv_setze_laufkarten_nummer_wenn_leer",
                new Dictionary<string, object>
                {
                    ["p_reparatur_id"] = reparaturId,
                    ["p_firma_id"] = FirmaId,
                    ["p_laufkarten_nr"] = NormalisiereLaufkartenNr(laufkartenNr),
                });
            // The server answer is raw text; whitespace and surrounding double quotes are stripped
            // before parsing, so true, "true" and ' true ' all count as success, while null
            // content, false or anything unparseable yields false.
            return bool.TryParse(result?.Content?.Trim().Trim('"'), out var erfolg) && erfolg;
        }

        public async Task<bool> DeaktiviereLaufkarteAsync(int reparaturId, string? benutzerName = null)
        {
            // Same guards and result parsing as the number setter; a null user name is sent as an
            // empty string and others are trimmed.
            if (reparaturId <= 0 || FirmaId <= 0) return false;
            var result = await _db.Client.Rpc(
                "mv_deaktiviere_laufkarte",
                new Dictionary<string, object>
                {
                    ["p_reparatur_id"] = reparaturId,
                    ["p_firma_id"] = FirmaId,
                    ["p_mitarbeiter_name"] = benutzerName?.Trim() ?? "",
                });
            // Success only when the returned text parses as true.
            return bool.TryParse(result?.Content?.Trim().Trim('"'), out var erfolg) && erfolg;
        }

        public async Task<bool> ReaktiviereLaufkarteAsync(int reparaturId, string? benutzerName = null)
        {
            // Counterpart of the deactivation call with identical parameters, guards and result
            // handling.
            if (reparaturId <= 0 || FirmaId <= 0) return false;
            var result = await _db.Client.Rpc(
                "mv_reaktiviere_laufkarte",
                new Dictionary<string, object>
                {
                    ["p_reparatur_id"] = reparaturId,
                    ["p_firma_id"] = FirmaId,
                    ["p_mitarbeiter_name"] = benutzerName?.Trim() ?? "",
                });
            return bool.TryParse(result?.Content?.Trim().Trim('"'), out var erfolg) && erfolg;
        }

        public async Task<List<ReparaturLaufkarte>> GetReparaturLaufkartenAsync(int reparaturId)
        {
            // Returns an empty list rather than null when the repair id is invalid or no company
            // is loaded.
            if (reparaturId <= 0 || FirmaId <= 0) return new List<ReparaturLaufkarte>();
            // All route cards of one repair, newest first by creation time.
            var response = await _db.Client
                .From<ReparaturLaufkarte>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.ReparaturId == reparaturId)
                .Order(x => x.ErstelltAm, Ordering.Descending)
                .Get();
            return response.Models;
        }

        public async Task<ReparaturLaufkarte> ErstelleFolgelaufkarteAsync(int reparaturId, string praefix, string? benutzerName = null)
        {
            // An invalid repair id or missing company yields null before the prefix is even
            // checked.
            if (reparaturId <= 0 || FirmaId <= 0) return null;
            // The prefix is normalized before the call and may throw ArgumentException; the typed
            // result must contain exactly one route card, otherwise null is returned.
            var ergebnis = await _db.Client.Rpc<List<ReparaturLaufkarte>>(
                "mv_erstelle_folgelaufkarte",
                new Dictionary<string, object>
                {
                    ["p_reparatur_id"] = reparaturId,
                    ["p_firma_id"] = FirmaId,
                    ["p_praefix"] = NormalisiereFolgelaufkartenPraefix(praefix),
                    ["p_mitarbeiter_name"] = benutzerName?.Trim() ?? "",
                });
            return ergebnis != null && ergebnis.Count == 1 ? ergebnis[0] : null;
        }

        private static string NormalisiereFolgelaufkartenPraefix(string? praefix)
        {
            // A blank prefix falls back to REP; any other value is trimmed and upper-cased, e.g. '
            // ab1 ' becomes 'AB1', and then must pass AgScanPayload.IstGueltigesPraefix or an
            // ArgumentException is thrown.
            var normalisiert = string.IsNullOrWhiteSpace(praefix) ? "REP" : praefix.Trim().ToUpperInvariant();
            if (!AgScanPayload.IstGueltigesPraefix(normalisiert))
            {
                throw new ArgumentException("Das Laufkarten-Präfix muss aus 2–5 Buchstaben oder Ziffern bestehen.", nameof(praefix));
            }
            return normalisiert;
        }

        /// <summary>
        /// Null becomes an empty string; otherwise trimmed and upper-cased with the invariant
        /// culture, so the result does not depend on the current locale.
        /// </summary>
        private static string NormalisiereLaufkartenNr(string? laufkartenNr) =>
            laufkartenNr?.Trim().ToUpperInvariant() ?? "";

        public async Task<Reparatur> AddReparaturAsync(Reparatur r)
        {
            r.Firma_Id = FirmaId;
            r.User_Id = UserId;
            // A non-blank route-card number is normalized before the insert; blank values are left
            // exactly as they are.
            if (!string.IsNullOrWhiteSpace(r.LaufkartenNr))
                r.LaufkartenNr = NormalisiereLaufkartenNr(r.LaufkartenNr);
            r.ErstelltAm = DateTime.UtcNow;
            r.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<Reparatur>().Insert(r);
            // The generated id is copied back onto the caller's object as well as being available
            // on the returned server row.
            r.Id = response.Models[0].Id;
            return response.Models[0];
        }

        public async Task<Reparatur> UpdateReparaturAsync(Reparatur r)
        {
            // Same normalization as on insert, so edits cannot store a lower-case or padded
            // route-card number.
            if (!string.IsNullOrWhiteSpace(r.LaufkartenNr))
                r.LaufkartenNr = NormalisiereLaufkartenNr(r.LaufkartenNr);
            r.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<Reparatur>().Update(r);
            return response.Models[0];
        }

        public async Task<Reparatur> BucheAusschussAsync(
            int reparaturId,
            decimal menge,
            int? mitarbeiterId,
            string mitarbeiterName,
            DateTime zeitpunkt,
            Guid requestId)
        {
            // Returns null without contacting the server when the repair id or company is missing,
            // the request id is empty, or AusschussBuchungRegeln.IstPersistierbar rejects the
            // quantity.
            if (reparaturId <= 0 || FirmaId <= 0 || requestId == Guid.Empty || !Maschinenverwaltung.AusschussBuchungRegeln.IstPersistierbar(menge))
            {
                return null;
            }

            // The whole scrap booking is one server function call; the employee name is trimmed
            // with null becoming empty, and a missing employee id is sent as null.
            var zeilen = await _db.Client.Rpc<List<Reparatur>>(
                "mv_buche_ausschuss",
                new Dictionary<string, object>
                {
                    ["p_reparatur_id"] = reparaturId,
                    ["p_firma_id"] = FirmaId,
                    ["p_menge"] = menge,
                    ["p_mitarbeiter_id"] = mitarbeiterId.HasValue ? mitarbeiterId.Value : null,
                    ["p_mitarbeiter_name"] = mitarbeiterName?.Trim() ?? "",
                    ["p_zeitpunkt"] = zeitpunkt,
                    ["p_request_id"] = requestId,
                });
            // Exactly one repair row is expected back; any other count, or no result, yields null.
            return zeilen != null && zeilen.Count == 1 ? zeilen[0] : null;
        }

        public async Task DeleteReparaturAsync(int id)
        {
            // Soft delete: the repair is first loaded with the company filter.
            var vorhanden = (await _db.Client
                .From<Reparatur>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get()).Models.FirstOrDefault();
            // Missing, foreign or already deleted repairs are left alone, so calling this twice
            // keeps the first deletion time and name.
            if (vorhanden == null || vorhanden.IstGeloescht) return;     // nicht vorhanden/bereits gelöscht
            // Deletion time is stored in UTC and the deleting user as display name, falling back
            // to the user name and then to an empty string when no user is set; the row stays in
            // the table and still appears in GetReparaturenAsync.
            vorhanden.GeloeschtAm = DateTime.UtcNow;
            vorhanden.GeloeschtVon = _db.CurrentBenutzerFirma?.AnzeigeName
                                   ?? _db.CurrentBenutzerFirma?.Benutzername ?? "";
            // Soft-Delete per UPDATE — kein DELETE.
            await _db.Client.From<Reparatur>().Update(vorhanden);
        }

        // ── MaschinenMaterial ───────────────────────────────────────
        public async Task<ObservableCollection<MaschinenMaterial>> GetMaterialienAsync()
        {
            // Materials of the company sorted by name, returned as a new ObservableCollection.
            var response = await _db.Client
                .From<MaschinenMaterial>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.MaterialName, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            return new ObservableCollection<MaschinenMaterial>(response.Models);
        }

        public async Task<MaschinenMaterial> AddMaterialAsync(MaschinenMaterial m)
        {
            // Materials get company and both timestamps but no user id.
            m.Firma_Id = FirmaId;
            m.ErstelltAm = DateTime.UtcNow;
            m.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<MaschinenMaterial>().Insert(m);
            return response.Models[0];
        }

        public async Task<MaschinenMaterial> UpdateMaterialAsync(MaschinenMaterial m)
        {
            // Only GeaendertAm is refreshed on update.
            m.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<MaschinenMaterial>().Update(m);
            return response.Models[0];
        }

        public async Task DeleteMaterialAsync(int id)
        {
            await _db.Client.From<MaschinenMaterial>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ── MaschinenErsatzteil ────────────────────────────────────
        public async Task<ObservableCollection<MaschinenErsatzteil>> GetErsatzteileAsync()
        {
            // Spare parts of the company sorted by name.
            var response = await _db.Client
                .From<MaschinenErsatzteil>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Name, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            return new ObservableCollection<MaschinenErsatzteil>(response.Models);
        }

        public async Task<MaschinenErsatzteil> AddErsatzteilAsync(MaschinenErsatzteil e)
        {
            // Spare parts get company and both timestamps but no user id.
            e.Firma_Id = FirmaId;
            e.ErstelltAm = DateTime.UtcNow;
            e.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<MaschinenErsatzteil>().Insert(e);
            return response.Models[0];
        }

        public async Task<MaschinenErsatzteil> UpdateErsatzteilAsync(MaschinenErsatzteil e)
        {
            // Updates refresh GeaendertAm; stock changes made by SaveReparaturKomplettAsync also
            // arrive through a plain update of this table.
            e.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<MaschinenErsatzteil>().Update(e);
            return response.Models[0];
        }

        public async Task DeleteErsatzteilAsync(int id)
        {
            await _db.Client.From<MaschinenErsatzteil>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ── MaschinenDokument ──────────────────────────────────────
        public async Task<List<MaschinenDokument>> GetDokumenteByMaschineAsync(int maschineId)
        {
            // Machine documents newest first by creation time.
            var response = await _db.Client
                .From<MaschinenDokument>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MaschineId == maschineId)
                .Order(x => x.ErstelltAm, global::Supabase.Postgrest.Constants.Ordering.Descending)
                .Get();
            return response.Models;
        }

        public async Task<MaschinenDokument> AddDokumentAsync(MaschinenDokument d)
        {
            // Documents get company and creation time; there is no update method for them here.
            d.Firma_Id = FirmaId;
            d.ErstelltAm = DateTime.UtcNow;
            var response = await _db.Client.From<MaschinenDokument>().Insert(d);
            return response.Models[0];
        }

        public async Task DeleteDokumentAsync(int id)
        {
            await _db.Client.From<MaschinenDokument>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ── ObjektDokument ──────────────────────────────────────────
        public async Task<List<ObjektDokument>> GetObjektDokumenteByMaschineAsync(int maschineId)
        {
            // Linked documents of a machine, most recently assigned first.
            var response = await _db.Client
                .From<ObjektDokument>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MaschineId == maschineId)
                .Order(x => x.ZugewiesenAm, global::Supabase.Postgrest.Constants.Ordering.Descending)
                .Get();
            return response.Models;
        }

        public async Task<ObjektDokument> AddObjektDokumentAsync(int maschineId, int dokumentId)
        {
            // Linking is idempotent: when the machine already has this document linked within the
            // company, the existing link is returned and nothing new is inserted.
            var vorhanden = await _db.Client.From<ObjektDokument>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MaschineId == maschineId)
                .Where(x => x.DokumentId == dokumentId)
                .Get();
            if (vorhanden.Models.Count > 0) return vorhanden.Models[0];

            // A new link carries only company, machine, document and assignment time.
            var z = new ObjektDokument
            {
                Firma_Id = FirmaId,
                MaschineId = maschineId,
                DokumentId = dokumentId,
                ZugewiesenAm = DateTime.UtcNow
            };
            var response = await _db.Client.From<ObjektDokument>().Insert(z);
            return response.Models[0];
        }

        public async Task DeleteObjektDokumentAsync(int id)
        {
            await _db.Client.From<ObjektDokument>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ── MaschinenHistorie ──────────────────────────────────────
        public async Task<List<MaschinenHistorie>> GetHistorieByMaschineAsync(int maschineId)
        {
            // Machine history newest first by Zeitpunkt.
            var response = await _db.Client
                .From<MaschinenHistorie>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MaschineId == maschineId)
                .Order(x => x.Zeitpunkt, global::Supabase.Postgrest.Constants.Ordering.Descending)
                .Get();
            return response.Models;
        }

        public async Task<MaschinenHistorie> AddHistorieAsync(MaschinenHistorie h)
        {
            h.Firma_Id = FirmaId;
            // Zeitpunkt is always set to now, overriding any value already on the entry.
            h.Zeitpunkt = DateTime.UtcNow;
            var response = await _db.Client.From<MaschinenHistorie>().Insert(h);
            return response.Models[0];
        }

        public async Task<List<Reparatur>> GetAbrechenbareReparaturenAsync()
        {
            // Billable repairs are filtered in memory from the full company list: not
            // soft-deleted, not yet billed, and with a status that
            // Reparatur.IstAbgeschlossenStatus counts as closed.
            var alle = await GetReparaturenAsync();
            return alle.Where(r => !r.IstGeloescht && !r.IstAbgerechnet && Reparatur.IstAbgeschlossenStatus(r.Status)).ToList();
        }

        // ── ReparaturArbeitszeit / ReparaturErsatzteil / ReparaturMitarbeiter ──

        public async Task<List<ReparaturArbeitszeit>> GetReparaturArbeitszeitenAsync(int reparaturId)
        {
            // Work-time rows of one repair, oldest date first.
            var response = await _db.Client
                .From<ReparaturArbeitszeit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.ReparaturId == reparaturId)
                .Order(x => x.Datum, Ordering.Ascending)
                .Get();
            return response.Models;
        }

        /// <summary>Zeitereignisse der Reparatur.</summary>
        public async Task<List<ReparaturZeitEreignis>> GetReparaturZeitEreignisseAsync(int reparaturId)
        {
            // Time events of one repair in chronological order.
            var response = await _db.Client
                .From<ReparaturZeitEreignis>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.ReparaturId == reparaturId)
                .Order(x => x.Zeitpunkt, Ordering.Ascending)
                .Get();
            return response.Models;
        }

        /// <summary>Einen Zeitraum anlegen (append-only — kein UPDATE/DELETE im Repository).</summary>
        public async Task<ReparaturZeitEreignis> AddReparaturZeitEreignisAsync(ReparaturZeitEreignis ereignis)
        {
            // Only company and creation time are set; the rest of the event comes from the caller.
            ereignis.Firma_Id = FirmaId;
            ereignis.ErstelltAm = DateTime.UtcNow;
            var result = await _db.Client.From<ReparaturZeitEreignis>().Insert(ereignis);
            // If the insert response contains no row, the passed event, already stamped with
            // company and creation time, is returned instead of failing.
            return result.Models.FirstOrDefault() ?? ereignis;
        }

        public async Task<List<ReparaturErsatzteilPosition>> GetReparaturErsatzteileAsync(int reparaturId)
        {
            // No ordering is requested for spare-part positions.
            var response = await _db.Client
                .From<ReparaturErsatzteilPosition>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.ReparaturId == reparaturId)
                .Get();
            return response.Models;
        }

        public async Task<List<ReparaturMitarbeiterZuordnung>> GetAlleReparaturMitarbeiterAsync()
        {
            // All employee assignments of the company across every repair, unfiltered by repair.
            var response = await _db.Client
                .From<ReparaturMitarbeiterZuordnung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models;
        }

        public async Task<List<ReparaturMitarbeiterZuordnung>> GetReparaturMitarbeiterAsync(int reparaturId)
        {
            var response = await _db.Client
                .From<ReparaturMitarbeiterZuordnung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.ReparaturId == reparaturId)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Speichert eine Reparatur inkl. aller Kinder (Upsert).
        /// Bestehende Kinder werden gelöscht und neu angelegt (Client-cascade).
        /// </summary>
        public async Task SaveReparaturKomplettAsync(
            Reparatur reparatur,
            IEnumerable<ReparaturArbeitszeit> arbeitszeiten,
            IEnumerable<ReparaturErsatzteilPosition> ersatzteile,
            IEnumerable<ReparaturMitarbeiterZuordnung> mitarbeiter)
        {
            // 1) Reparatur speichern
            var savedReparatur = reparatur.Id > 0
                ? await UpdateReparaturAsync(reparatur)
                : await AddReparaturAsync(reparatur);
            // Id > 0 chose update over insert above; the resulting id is written back so the
            // caller's object and all child rows below share it.
            reparatur.Id = savedReparatur.Id;
            var repId = savedReparatur.Id;

            // 2) Arbeitszeiten: alte löschen, neue anlegen
            await _db.Client.From<ReparaturArbeitszeit>()
                .Where(x => x.ReparaturId == repId)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
            // Children are replaced wholesale: old work-time rows were deleted first, so an empty
            // sequence removes them all. Each row is reset to id 0 so the server assigns a new id,
            // linked to this repair and company, and inserted in its own request.
            foreach (var az in arbeitszeiten)
            {
                az.Id = 0;
                az.ReparaturId = repId;
                az.Firma_Id = FirmaId;
                az.ErstelltAm = DateTime.UtcNow;
                az.GeaendertAm = DateTime.UtcNow;
                await _db.Client.From<ReparaturArbeitszeit>().Insert(az);
            }

            // 3) Ersatzteile: alte löschen, neue anlegen + Lagerbestand abziehen
            await _db.Client.From<ReparaturErsatzteilPosition>()
                .Where(x => x.ReparaturId == repId)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();

            // Spare-part positions are replaced the same way, after the old ones for this repair
            // were deleted.
            foreach (var et in ersatzteile)
            {
                et.Id = 0;
                et.ReparaturId = repId;
                et.Firma_Id = FirmaId;
                et.ErstelltAm = DateTime.UtcNow;
                et.GeaendertAm = DateTime.UtcNow;

                // Stock is reduced only for positions linked to a catalog part with id > 0 that
                // are not yet flagged LagerReduziert; the flag travels into the newly inserted
                // row, so saving the same positions again does not deduct a second time.
                if (et.ErsatzteilId.HasValue && et.ErsatzteilId.Value > 0 && !et.LagerReduziert)
                {
                    var teil = (await _db.Client
                        .From<MaschinenErsatzteil>()
                        .Where(x => x.Id == et.ErsatzteilId.Value)
                        .Where(x => x.Firma_Id == FirmaId)
                        .Get()).Models.FirstOrDefault();
                    if (teil != null)
                    {
                        // Stock never drops below zero: stock 3 with quantity 5.5 gives max(0, 3 −
                        // 5.5) = 0; Menge is converted to double to match Lagerbestand.
                        teil.Lagerbestand = Math.Max(0, teil.Lagerbestand - (double)et.Menge);
                        await _db.Client.From<MaschinenErsatzteil>().Update(teil);
                        // Set before the insert below so the stored position carries the flag;
                        // when the part is not found in this company, no stock changes and the
                        // flag stays false.
                        et.LagerReduziert = true;
                    }
                }

                // Every position is inserted, whether or not stock was touched.
                await _db.Client.From<ReparaturErsatzteilPosition>().Insert(et);
            }

            // 4) Mitarbeiter: alte löschen, neue anlegen
            await _db.Client.From<ReparaturMitarbeiterZuordnung>()
                .Where(x => x.ReparaturId == repId)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
            // Employee assignments are replaced the same way and receive only a creation time.
            foreach (var m in mitarbeiter)
            {
                m.Id = 0;
                m.ReparaturId = repId;
                m.Firma_Id = FirmaId;
                m.ErstelltAm = DateTime.UtcNow;
                await _db.Client.From<ReparaturMitarbeiterZuordnung>().Insert(m);
            }
        }

        public async Task MarkReparaturAbgerechnetAsync(int reparaturId, int? rechnungDokumentId, string rechnungNummer)
        {
            // Unknown or foreign repair ids are ignored without an error.
            var r = await GetReparaturByIdAsync(reparaturId);
            if (r == null) return;
            r.IstAbgerechnet = true;
            r.AbgerechnetAm = DateTime.UtcNow;
            // Billed flag, billing time, status Abgerechnet and invoice reference are set
            // together, then saved through UpdateReparaturAsync, which also refreshes GeaendertAm
            // and normalizes the route-card number; a null invoice number is stored as empty.
            r.Status = ReparaturStatus.Abgerechnet;
            r.RechnungDokumentId = rechnungDokumentId;
            r.RechnungNummer = rechnungNummer ?? "";
            await UpdateReparaturAsync(r);
        }

        // ── ReparaturProblemVorlage ────────────────────────────────
        public async Task<List<ReparaturProblemVorlage>> GetReparaturProblemVorlagenAsync()
        {
            // Problem templates of the company sorted by problem name.
            var response = await _db.Client
                .From<ReparaturProblemVorlage>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Problemname, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        public async Task<ReparaturProblemVorlage> GetReparaturProblemVorlageByIdAsync(int id)
        {
            var response = await _db.Client
                .From<ReparaturProblemVorlage>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        public async Task<Reparatur> GetReparaturByBerichtTokenAsync(string qrToken)
        {
            // Blank tokens return null; otherwise the report QR token must match exactly within
            // the company, and the first matching repair is returned.
            if (string.IsNullOrWhiteSpace(qrToken))
                return null;
            var response = await _db.Client
                .From<Reparatur>()
                .Where(x => x.BerichtQrToken == qrToken)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        public async Task<ReparaturProblemVorlage> AddReparaturProblemVorlageAsync(ReparaturProblemVorlage v)
        {
            // Problem templates get company and both timestamps.
            v.Firma_Id = FirmaId;
            v.ErstelltAm = DateTime.UtcNow;
            v.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<ReparaturProblemVorlage>().Insert(v);
            return response.Models[0];
        }

        public async Task<ReparaturProblemVorlage> UpdateReparaturProblemVorlageAsync(ReparaturProblemVorlage v)
        {
            v.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<ReparaturProblemVorlage>().Update(v);
            return response.Models[0];
        }

        public async Task<List<ReparaturProblemVorlageMedium>> GetReparaturProblemVorlageMedienAsync(int vorlageId)
        {
            // Media of a template in id order.
            var response = await _db.Client
                .From<ReparaturProblemVorlageMedium>()
                .Where(x => x.VorlageId == vorlageId)
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Id, Ordering.Ascending)
                .Get();
            return response.Models;
        }

        public async Task<ReparaturProblemVorlageMedium> AddReparaturProblemVorlageMediumAsync(ReparaturProblemVorlageMedium medium)
        {
            // Media get company and creation time only.
            medium.Firma_Id = FirmaId;
            medium.ErstelltAm = DateTime.UtcNow;
            var response = await _db.Client.From<ReparaturProblemVorlageMedium>().Insert(medium);
            return response.Models[0];
        }

        public async Task DeleteReparaturProblemVorlageMediumAsync(int mediumId)
        {
            await _db.Client.From<ReparaturProblemVorlageMedium>()
                .Where(x => x.Id == mediumId)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        public async Task<List<ReparaturProblemVorlageSchritt>> GetReparaturProblemVorlageSchritteAsync(int vorlageId)
        {
            // Steps of a template ordered by Reihenfolge.
            var response = await _db.Client
                .From<ReparaturProblemVorlageSchritt>()
                .Where(x => x.VorlageId == vorlageId)
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Reihenfolge, Ordering.Ascending)
                .Get();
            return response.Models;
        }

        public async Task SaveReparaturProblemVorlageSchritteAsync(int vorlageId, IEnumerable<ReparaturProblemVorlageSchritt> schritte)
        {
            // The template's existing steps are removed before the new ones are written.
            await _db.Client.From<ReparaturProblemVorlageSchritt>()
                .Where(x => x.VorlageId == vorlageId)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();

            // Steps are renumbered from 0 in the order given, so three steps get Reihenfolge 0, 1
            // and 2 whatever values they carried before.
            var nr = 0;
            foreach (var s in schritte)
            {
                s.Id = 0;
                s.VorlageId = vorlageId;
                s.Firma_Id = FirmaId;
                s.Reihenfolge = nr++;
                s.ErstelltAm = DateTime.UtcNow;
                await _db.Client.From<ReparaturProblemVorlageSchritt>().Insert(s);
            }
        }

        public async Task DeleteReparaturProblemVorlageAsync(int id)
        {
            // Steps, media and spare-part rows of the template are deleted before the template
            // itself, each as its own company-scoped request, so no child rows remain pointing at
            // a removed template.
            await _db.Client.From<ReparaturProblemVorlageSchritt>()
                .Where(x => x.VorlageId == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
            await _db.Client.From<ReparaturProblemVorlageMedium>()
                .Where(x => x.VorlageId == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
            await _db.Client.From<ReparaturProblemVorlageErsatzteil>()
                .Where(x => x.VorlageId == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
            await _db.Client.From<ReparaturProblemVorlage>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        public async Task<List<ReparaturProblemVorlageErsatzteil>> GetReparaturProblemVorlageErsatzteileAsync(int vorlageId)
        {
            var response = await _db.Client
                .From<ReparaturProblemVorlageErsatzteil>()
                .Where(x => x.VorlageId == vorlageId)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models;
        }

        public async Task SaveReparaturProblemVorlageKomplettAsync(
            ReparaturProblemVorlage vorlage,
            IEnumerable<ReparaturProblemVorlageErsatzteil> ersatzteile)
        {
            // Insert or update is chosen by Id > 0; the saved row's id and company are then copied
            // back onto the caller's object.
            var saved = vorlage.Id > 0
                ? await UpdateReparaturProblemVorlageAsync(vorlage)
                : await AddReparaturProblemVorlageAsync(vorlage);
            vorlage.Id = saved.Id;
            vorlage.Firma_Id = saved.Firma_Id;

            // Spare-part rows are replaced wholesale under the saved id; an empty sequence leaves
            // the template with none.
            await _db.Client.From<ReparaturProblemVorlageErsatzteil>()
                .Where(x => x.VorlageId == saved.Id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
            foreach (var e in ersatzteile)
            {
                e.Id = 0;
                e.VorlageId = saved.Id;
                e.Firma_Id = FirmaId;
                await _db.Client.From<ReparaturProblemVorlageErsatzteil>().Insert(e);
            }
        }

        // ── ObjektFelder (Stage 3a) ───────────────────────────────

        public async Task<List<ObjektFeld>> GetObjektFelderAsync(int? kategorieId = null)
        {
            // DB-Sortierung: reihenfolge, feldname.
            var response = await _db.Client
                .From<ObjektFeld>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Reihenfolge, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Order(x => x.Feldname, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            // All fields of the company are loaded, ordered by Reihenfolge then Feldname; without
            // a category every field is returned.
            if (!kategorieId.HasValue) return response.Models;
            var kat = kategorieId.Value;
            // With a category, fields that have no category plus those of exactly that category
            // are kept, e.g. category 4 keeps fields whose KategorieId is null or 4; database
            // order is preserved.
            return response.Models.Where(f => !f.KategorieId.HasValue || f.KategorieId.Value == kat).ToList();
        }

        public async Task<ObjektFeld> AddObjektFeldAsync(ObjektFeld f)
        {
            f.Firma_Id = FirmaId;
            f.ErstelltAm = DateTime.UtcNow;
            var res = await _db.Client.From<ObjektFeld>().Insert(f);
            var saved = res.Models[0];
            // The generated id is copied back onto the caller's object.
            f.Id = saved.Id;
            return saved;
        }

        public async Task<ObjektFeld> UpdateObjektFeldAsync(ObjektFeld f)
        {
            // Expliziter WHERE-Filter auf Id + Firma_Id.
            var res = await _db.Client.From<ObjektFeld>()
                .Where(x => x.Id == f.Id).Where(x => x.Firma_Id == FirmaId)
                .Update(f);
            // When the filtered update matches no row, for instance a field of another company,
            // the passed object is returned unchanged instead of throwing.
            return res.Models.Count > 0 ? res.Models[0] : f;
        }

        public async Task DeleteObjektFeldAsync(int id)
        {
            var eigenesFeld = (await _db.Client.From<ObjektFeld>()
                .Where(x => x.Id == id).Where(x => x.Firma_Id == FirmaId).Get()).Models;
            // Ownership is checked first because the value delete below filters only by field id;
            // a foreign or unknown field id stops here before any value is touched.
            if (eigenesFeld.Count == 0) return;
            // Values of the field are removed before the field itself.
            await _db.Client.From<ObjektFeldWert>()
                .Where(x => x.FeldId == id).Delete();
            await _db.Client.From<ObjektFeld>()
                .Where(x => x.Id == id).Where(x => x.Firma_Id == FirmaId).Delete();
        }

        public async Task<List<ObjektFeldWert>> GetObjektFeldWerteAsync(int maschineId)
        {
            // The machine lookup applies the company filter, so values are read only for a machine
            // of the current company; otherwise an empty list comes back.
            if (await GetMaschineByIdAsync(maschineId) == null)
                return new();
            var response = await _db.Client
                .From<ObjektFeldWert>()
                .Where(x => x.MaschineId == maschineId)
                .Get();
            return response.Models;
        }

        /// <summary>Löscht + insert der Werte zu *dieser* Maschine (pro Objekt verschieden,
        /// anders als die universell synchronisierte Zuordnungsliste).</summary>
        public async Task SaveObjektFeldWerteAsync(int maschineId, IEnumerable<ObjektFeldWert> werte)
        {
            // Nothing is changed when the machine is unknown or belongs to another company.
            if (await GetMaschineByIdAsync(maschineId) == null)
                return;
            // All values of the machine are removed before re-inserting; a null sequence is
            // treated as empty, so passing null clears every value.
            await _db.Client.From<ObjektFeldWert>()
                .Where(x => x.MaschineId == maschineId).Delete();
            foreach (var w in werte ?? Enumerable.Empty<ObjektFeldWert>())
            {
                // Blank values are skipped, so clearing a field's text removes its row instead of
                // storing an empty string.
                if (string.IsNullOrWhiteSpace(w.Wert)) continue;
                // Fresh objects carry only machine, field and value; any id or other data on the
                // passed items is not sent.
                await _db.Client.From<ObjektFeldWert>().Insert(new ObjektFeldWert
                {
                    MaschineId = maschineId,
                    FeldId = w.FeldId,
                    Wert = w.Wert
                });
            }
        }

        // ── Stage 3b: ArbeitsplanVorlage ──────────────────────────

        public async Task<List<ArbeitsplanVorlage>> GetArbeitsplanVorlagenAsync()
        {
            // Work-plan templates of the company sorted by name.
            var response = await _db.Client
                .From<ArbeitsplanVorlage>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Name, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        public async Task<ArbeitsplanVorlage> GetArbeitsplanVorlageByIdAsync(int id)
        {
            var response = await _db.Client
                .From<ArbeitsplanVorlage>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        public async Task<ArbeitsplanVorlage> GetArbeitsplanVorlageByArtikelnummerAsync(string artikelnummer)
        {
            if (string.IsNullOrWhiteSpace(artikelnummer)) return null;
            // Loads every template of the company and picks in memory the first active one whose
            // article number matches after trimming, ignoring case; since the list is sorted by
            // name, the first by name wins when several match.
            var alle = await GetArbeitsplanVorlagenAsync();
            return alle.FirstOrDefault(v => v.Aktiv
                && string.Equals(v.Artikelnummer?.Trim(), artikelnummer.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public async Task<ArbeitsplanVorlage> AddArbeitsplanVorlageAsync(ArbeitsplanVorlage v)
        {
            // Work-plan templates get company and both timestamps.
            v.Firma_Id = FirmaId;
            v.ErstelltAm = DateTime.UtcNow;
            v.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<ArbeitsplanVorlage>().Insert(v);
            return response.Models[0];
        }

        public async Task<ArbeitsplanVorlage> UpdateArbeitsplanVorlageAsync(ArbeitsplanVorlage v)
        {
            v.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<ArbeitsplanVorlage>().Update(v);
            return response.Models[0];
        }

        public async Task DeleteArbeitsplanVorlageAsync(int id)
        {
            // Positions are deleted before the template they belong to.
            await _db.Client.From<ArbeitsplanVorlagePosition>()
                .Where(x => x.VorlageId == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
            await _db.Client.From<ArbeitsplanVorlage>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        public async Task<List<ArbeitsplanVorlagePosition>> GetArbeitsplanVorlagePositionenAsync(int vorlageId)
        {
            // Positions of a template ordered by SortOrder.
            var response = await _db.Client
                .From<ArbeitsplanVorlagePosition>()
                .Where(x => x.VorlageId == vorlageId)
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.SortOrder, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        public async Task SaveArbeitsplanVorlageKomplettAsync(ArbeitsplanVorlage vorlage, IEnumerable<ArbeitsplanVorlagePosition> positionen)
        {
            var saved = vorlage.Id > 0
                ? await UpdateArbeitsplanVorlageAsync(vorlage)
                : await AddArbeitsplanVorlageAsync(vorlage);

            // Positions are replaced wholesale under the saved row's id; the passed template
            // object itself does not receive that id here.
            await _db.Client.From<ArbeitsplanVorlagePosition>()
                .Where(x => x.VorlageId == saved.Id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
            // Positions keep the SortOrder they arrive with; unlike problem-template steps they
            // are not renumbered, only reset to id 0 and linked to the template and company.
            foreach (var p in positionen)
            {
                p.Id = 0;
                p.VorlageId = saved.Id;
                p.Firma_Id = FirmaId;
                await _db.Client.From<ArbeitsplanVorlagePosition>().Insert(p);
            }
        }

        // ── Stage 3c: AuftragArbeitsgang ──────────────────────────

        public async Task<List<AuftragArbeitsgang>> GetArbeitsgaengeByReparaturAsync(int reparaturId)
        {
            // Work steps of a repair ordered by SortOrder.
            var response = await _db.Client
                .From<AuftragArbeitsgang>()
                .Where(x => x.ReparaturId == reparaturId)
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.SortOrder, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        public async Task<AuftragArbeitsgang> GetArbeitsgangByIdAsync(int id)
        {
            var response = await _db.Client
                .From<AuftragArbeitsgang>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        public async Task<AuftragArbeitsgang> GetArbeitsgangByTokenAsync(string qrToken)
        {
            // Blank tokens return null; otherwise the first work step with exactly this QR token
            // in the company.
            if (string.IsNullOrWhiteSpace(qrToken)) return null;
            var response = await _db.Client
                .From<AuftragArbeitsgang>()
                .Where(x => x.QrToken == qrToken)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        public async Task<AuftragArbeitsgang> AddArbeitsgangAsync(AuftragArbeitsgang g)
        {
            // Work steps get company and both timestamps.
            g.Firma_Id = FirmaId;
            g.ErstelltAm = DateTime.UtcNow;
            g.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<AuftragArbeitsgang>().Insert(g);
            return response.Models[0];
        }

        public async Task<AuftragArbeitsgang> UpdateArbeitsgangAsync(AuftragArbeitsgang g)
        {
            g.GeaendertAm = DateTime.UtcNow;
            var response = await _db.Client.From<AuftragArbeitsgang>().Update(g);
            return response.Models[0];
        }

        public async Task DeleteArbeitsgangAsync(int id)
        {
            // Time bookings of the work step are removed before the step itself.
            await _db.Client.From<ArbeitsgangZeit>()
                .Where(x => x.ArbeitsgangId == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
            await _db.Client.From<AuftragArbeitsgang>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>Arbeitsgang-Zeiten auf UTC normalisieren (Postgrest liefert teils Local/Unspecified).</summary>
        private static void NormalisiereZeiten(IEnumerable<ArbeitsgangZeit> zeiten)
        {
            // Changes the models in place; each ArbeitsgangZeit read method below runs this before
            // returning.
            foreach (var z in zeiten)
            {
                z.Start = PostgrestZeit.AlsUtc(z.Start);
                z.Ende = PostgrestZeit.AlsUtc(z.Ende);
            }
        }

        public async Task<List<ArbeitsgangZeit>> GetArbeitsgangZeitenByReparaturAsync(int reparaturId)
        {
            // Bookings of one repair, earliest start first, converted to UTC.
            var response = await _db.Client
                .From<ArbeitsgangZeit>()
                .Where(x => x.ReparaturId == reparaturId)
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Start, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            NormalisiereZeiten(response.Models);
            return response.Models;
        }

        public async Task<List<ArbeitsgangZeit>> GetArbeitsgangZeitenByArbeitsgangAsync(int arbeitsgangId)
        {
            // Bookings of one work step, earliest start first, converted to UTC.
            var response = await _db.Client
                .From<ArbeitsgangZeit>()
                .Where(x => x.ArbeitsgangId == arbeitsgangId)
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Start, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            NormalisiereZeiten(response.Models);
            return response.Models;
        }

        public async Task<List<ArbeitsgangZeit>> GetOffeneArbeitsgangZeitenAsync(int? mitarbeiterId = null)
        {
            var query = _db.Client
                .From<ArbeitsgangZeit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Filter("ende_zeit", Operator.Is, (object?)null);
            // Optional narrowing to one employee; no ordering is requested for open bookings.
            if (mitarbeiterId.HasValue)
                query = query.Where(x => x.MitarbeiterId == mitarbeiterId.Value);
            var response = await query.Get();
            NormalisiereZeiten(response.Models);
            return response.Models;
        }

        public async Task<List<ArbeitsgangZeit>> GetLetzteArbeitsgangZeitenByMitarbeiterAsync(int mitarbeiterId, DateTime seitUtc)
        {
            // Bookings of one employee that started at or after the given instant, oldest first.
            var response = await _db.Client
                .From<ArbeitsgangZeit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Where(x => x.Start >= seitUtc)
                .Order(x => x.Start, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            NormalisiereZeiten(response.Models);
            return response.Models;
        }

        public async Task<List<ArbeitsgangZeit>> GetArbeitsgangZeitenByRangeAsync(DateTime vonUtc, DateTime bisUtc)
        {
            // Half-open range on start: von inclusive, bis exclusive, so consecutive ranges such
            // as 00:00–00:00 of adjacent days count each start exactly once; a booking that began
            // before von is excluded even if it ran into the range.
            var response = await _db.Client
                .From<ArbeitsgangZeit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Start >= vonUtc)
                .Where(x => x.Start < bisUtc)
                .Order(x => x.Start, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            NormalisiereZeiten(response.Models);
            return response.Models;
        }

        /// <summary>Alle „ReparaturArbeitszeit“-Einträge im angegebenen Datumsbereich,
        /// client-seitig nach Datum gefiltert; DB-Sort auf `datum`.
        /// `von` und `bis` werden auf lokale Datumsgrenzen verglichen,
        /// damit Timezone-Swings am Zeitraumende nicht tageinteilig springen.</summary>
        public async Task<List<ReparaturArbeitszeit>> GetReparaturArbeitszeitenByRangeAsync(
            DateTime von, DateTime bis)
        {
            // Loads every work-time row of the company and filters in memory, because the range is
            // compared on local calendar days rather than instants.
            var response = await _db.Client
                .From<ReparaturArbeitszeit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Datum, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            // Der Zeitanteil der Bereichsgrenzen wird verworfen.
            var vonTag = von.Date;
            var bisTag = bis.Date;
            return response.Models.FindAll(x =>
            {
                // Stored Datum is converted to local time before its date is taken, and both
                // bounds are inclusive days: von on the 3rd at 18:00 and bis on the 5th at 08:00
                // keep entries dated the 3rd through the 5th.
                var tag = x.Datum.ToLocalTime().Date;
                return tag >= vonTag && tag <= bisTag;
            });
        }

        public async Task<ArbeitsgangZeit> AddArbeitsgangZeitAsync(ArbeitsgangZeit z)
        {
            // Company and creation time are set before the insert; the caller's object keeps them
            // even if the insert fails.
            z.Firma_Id = FirmaId;
            z.ErstelltAm = DateTime.UtcNow;
            try
            {
                var response = await _db.Client.From<ArbeitsgangZeit>().Insert(z);
                return response.Models[0];
            }
            catch (PostgrestException ex) when (DbUniqueViolation.IstPostgrest(ex.Message))
            {
                // When DbUniqueViolation.IstPostgrest recognizes a unique violation, the open
                // booking of the same employee, work step and phase is looked up and returned, so
                // a repeated start yields the existing row; if none is found the original
                // exception is rethrown, and other errors pass through unchanged.
                var vorhanden = (await GetOffeneArbeitsgangZeitenAsync(z.MitarbeiterId))
                    .FirstOrDefault(x => x.ArbeitsgangId == z.ArbeitsgangId && x.Phase == z.Phase);
                if (vorhanden != null)
                    return vorhanden;
                throw;
            }
        }

        public async Task<ArbeitsgangZeit> UpdateArbeitsgangZeitAsync(ArbeitsgangZeit z)
        {
            // Updated by primary key without touching any timestamp.
            var response = await _db.Client.From<ArbeitsgangZeit>().Update(z);
            return response.Models[0];
        }

        // ── Stage 3h-2c: Terminal-Tätigkeitsbuchungen ────────────────

        private static void NormalisiereZeiten(IEnumerable<TerminalTaetigkeitsZeit> zeiten)
        {
            // Overload for terminal bookings that also converts the two audit timestamps to UTC.
            foreach (var z in zeiten)
            {
                z.Start = PostgrestZeit.AlsUtc(z.Start);
                z.Ende = PostgrestZeit.AlsUtc(z.Ende);
                z.ErstelltAm = PostgrestZeit.AlsUtc(z.ErstelltAm);
                z.GeaendertAm = PostgrestZeit.AlsUtc(z.GeaendertAm);
            }
        }

        public async Task<List<TerminalTaetigkeitsZeit>> GetOffeneTerminalTaetigkeitsZeitenAsync(int? mitarbeiterId = null)
        {
            // Open terminal bookings are those with a NULL ende_zeit, optionally for one employee,
            // earliest start first.
            var query = _db.Client
                .From<TerminalTaetigkeitsZeit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Filter("ende_zeit", Operator.Is, (object?)null);
            if (mitarbeiterId.HasValue)
                query = query.Where(x => x.MitarbeiterId == mitarbeiterId.Value);
            var response = await query
                .Order(x => x.Start, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            NormalisiereZeiten(response.Models);
            return response.Models;
        }

        public async Task<List<ReparaturArbeitszeit>> GetAlleGeplantenEinsaetzeAsync()
        {
            // All repairs are loaded only to collect the ids of those not soft-deleted.
            var reparaturen = await GetReparaturenAsync();
            var aktiveReparaturIds = reparaturen
                .Where(r => !r.IstGeloescht)
                .Select(r => r.Id)
                .ToHashSet();

            // Planned entries are fetched by the literal activity text 'Einsatz geplant', oldest
            // date first.
            var response = await _db.Client
                .From<ReparaturArbeitszeit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Filter("taetigkeit", Operator.Equals, "Einsatz geplant")
                .Order(x => x.Datum, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();

            // Entries are kept only when their repair is in the live set, so entries of deleted or
            // unlisted repairs are dropped.
            return response.Models
                .Where(z => aktiveReparaturIds.Contains(z.ReparaturId))
                .ToList();
        }

        public async Task ErsetzeGeplanteEinsaetzeAsync(Reparatur reparatur, IEnumerable<ReparaturArbeitszeit> geplanteEinsaetze)
        {
            // The repair is saved first; then only its entries with activity 'Einsatz geplant' are
            // deleted and replaced, other work-time rows stay untouched, and an empty sequence
            // removes every planned entry.
            await UpdateReparaturAsync(reparatur);
            await _db.Client.From<ReparaturArbeitszeit>()
                .Where(x => x.ReparaturId == reparatur.Id)
                .Where(x => x.Firma_Id == FirmaId)
                .Filter("taetigkeit", Operator.Equals, "Einsatz geplant")
                .Delete();
            // Each entry is reset to id 0, linked to the repair and company, stamped with both
            // times and inserted separately.
            foreach (var einsatz in geplanteEinsaetze)
            {
                einsatz.Id = 0;
                einsatz.ReparaturId = reparatur.Id;
                einsatz.Firma_Id = FirmaId;
                einsatz.ErstelltAm = DateTime.UtcNow;
                einsatz.GeaendertAm = DateTime.UtcNow;
                await _db.Client.From<ReparaturArbeitszeit>().Insert(einsatz);
            }
        }

        public async Task<List<TerminalTaetigkeitsZeit>> GetTerminalTaetigkeitsZeitenByRangeAsync(DateTime vonUtc, DateTime bisUtc)
        {
            // Overlap query: a booking counts when it starts before bis and its end is either open
            // or after von; for a range 08:00–12:00, a booking 07:00–09:00 is included,
            // 07:00–08:00 is not, and a still-running one started at 11:30 is.
            var response = await _db.Client
                .From<TerminalTaetigkeitsZeit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Start < bisUtc)
                .Or(new List<global::Supabase.Postgrest.Interfaces.IPostgrestQueryFilter>
                {
                    new global::Supabase.Postgrest.QueryFilter("ende_zeit", global::Supabase.Postgrest.Constants.Operator.Is, null),
                    new global::Supabase.Postgrest.QueryFilter("ende_zeit", global::Supabase.Postgrest.Constants.Operator.GreaterThan, vonUtc),
                })
                .Order(x => x.Start, global::Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            // Conversion to UTC runs before the in-memory end check so the comparison with vonUtc
            // uses UTC values.
            NormalisiereZeiten(response.Models);
            // Client-seitiger Nachfilter:
            // NULL-Ende ODER Ende > von.
            return response.Models
                .Where(z => z.Ende == null || z.Ende.Value > vonUtc)
                .ToList();
        }

        /// <summary>
        /// Startet die ungeplante Tätigkeit atomar per RPC.
        /// </summary>
        public async Task<TerminalTaetigkeitsZeit> StarteTerminalTaetigkeitsZeitAsync(TerminalTaetigkeitsZeit zeit)
        {
            // A missing model throws ArgumentNullException; no company, no employee or an empty
            // start request id throws ArgumentException, whereas the stop method returns null for
            // the same gaps.
            if (zeit == null) throw new ArgumentNullException(nameof(zeit));
            if (FirmaId <= 0 || zeit.MitarbeiterId <= 0 || zeit.StartRequestId == Guid.Empty)
                throw new ArgumentException("Die Terminal-Tätigkeit ist unvollständig.", nameof(zeit));
            // Text fields are trimmed with null becoming empty, the booking type goes as its
            // integer value, and optional repair and session ids are passed as null when absent.
            var rows = await _db.Client.Rpc<List<TerminalTaetigkeitsZeit>>(
                "mv_starte_terminal_taetigkeit",
                new Dictionary<string, object>
                {
                    ["p_firma_id"] = FirmaId,
                    ["p_mitarbeiter_id"] = zeit.MitarbeiterId,
                    ["p_mitarbeiter_name"] = zeit.MitarbeiterName?.Trim() ?? "",
                    ["p_buchungsart"] = (int)zeit.Buchungsart,
                    ["p_vorgang_code"] = zeit.VorgangCode?.Trim() ?? "",
                    ["p_bezeichnung"] = zeit.Bezeichnung?.Trim() ?? "",
                    ["p_reparatur_id"] = zeit.ReparaturId == null ? null : zeit.ReparaturId,
                    ["p_sammel_session_id"] = zeit.SammelSessionId == null ? null : zeit.SammelSessionId,
                    ["p_start_request_id"] = zeit.StartRequestId,
                    ["p_start_zeit"] = zeit.Start,
                    ["p_notiz"] = zeit.Notiz?.Trim() ?? "",
                });
            // Anything other than exactly one returned row is treated as failure and throws, with
            // one message covering both a failed start and an activity that is already running.
            if (rows == null || rows.Count != 1)
            {
                throw new InvalidOperationException("Die ungeplante Arbeit konnte nicht gestartet werden oder laeuft bereits.");
            }
            // The single row is converted to UTC before it is returned.
            NormalisiereZeiten(rows);
            return rows[0];
        }

        public async Task<TerminalTaetigkeitsZeit> StoppeTerminalTaetigkeitsZeitAsync(int mitarbeiterId, TerminalTaetigkeitsArt buchungsart, Guid stopRequestId, DateTime endeUtc)
        {
            // Returns null instead of throwing when company, employee or stop request id is
            // missing.
            if (FirmaId <= 0 || mitarbeiterId <= 0 || stopRequestId == Guid.Empty) return null;
            // The end time and booking type go to the server function, which picks the booking to
            // stop; the booking type is sent as its integer value.
            var rows = await _db.Client.Rpc<List<TerminalTaetigkeitsZeit>>(
                "mv_stoppe_terminal_taetigkeit",
                new Dictionary<string, object>
                {
                    ["p_firma_id"] = FirmaId,
                    ["p_mitarbeiter_id"] = mitarbeiterId,
                    ["p_buchungsart"] = (int)buchungsart,
                    ["p_stop_request_id"] = stopRequestId,
                    ["p_ende_zeit"] = endeUtc,
                });
            // No row or several rows also yield null; a single row is converted to UTC and
            // returned.
            if (rows == null || rows.Count != 1) return null;
            NormalisiereZeiten(rows);
            return rows[0];
        }
    }
}
