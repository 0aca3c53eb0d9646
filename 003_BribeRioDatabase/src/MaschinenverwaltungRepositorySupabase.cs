/*
 * Implements the machine-management repository (machines, categories, maintenance, appointments,
 * repairs, Laufkarten, materials, spare parts, documents, custom fields, work plans and time
 * bookings) on top of the Supabase Postgrest client held by DatabaseSupabase. Most reads and
 * deletes add a Firma_Id filter taken from the current firm, and inserts stamp that firm id, often
 * the current user id and UTC timestamps onto the caller's object before sending it. The
 * "Komplett" and "Save…" methods first save the parent row to learn its id, then delete and
 * re-insert the child rows one request at a time. Laufkarten actions, scrap bookings and terminal
 * time bookings go through server RPCs whose answers are read as a boolean or as a JSON row list.
 * Time rows read back are passed through PostgrestZeit.AlsUtc before they reach callers.
 */
using Microsoft.Data.SqlClient;
using BribeRio.Database;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Interfaces;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    /// <summary>
    /// Each public method issues one or more Postgrest requests through _db.Client and returns the
    /// models from the response. There is no caching, so every call reads current rows and uses the
    /// firm and user as they are at that moment.
    /// </summary>
    public class MaschinenverwaltungRepositorySupabase : IMaschinenverwaltungRepository
    {
        /// <summary>
        /// Source of the Postgrest client and of the current firm and user. It is read on every
        /// access, so switching the firm on this object changes the scope of all later calls.
        /// </summary>
        private readonly DatabaseSupabase _db;

        public MaschinenverwaltungRepositorySupabase(DatabaseSupabase db)
        {
            // A null database is rejected at construction, so later members can use _db without
            // checking it.
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Evaluated on every access. When no firm model is loaded it yields 0, so firm filters
        /// then compare against 0, and the RPC methods that check FirmaId &lt;= 0 return early
        /// instead of calling the server.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;
        /// <summary>
        /// Guid.Empty when no BenutzerFirma is set; inserts then store Guid.Empty as User_Id.
        /// </summary>
        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        // ==================== Maschinen ====================
        public async Task<ObservableCollection<Maschine>> GetMaschinenAsync()
        {
            // Only this firm's machines, sorted by MaschinenName A to Z. The ObservableCollection
            // constructor copies the models, so each call hands out a new collection.
            var r = await _db.Client.From<Maschine>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.MaschinenName, Ordering.Ascending)
                .Get();
            return new ObservableCollection<Maschine>(r.Models);
        }

        public async Task<Maschine?> GetMaschineByIdAsync(int id)
        {
            var r = await _db.Client.From<Maschine>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            // Both the id and the firm must match, so an id belonging to another firm gives null,
            // the same as a missing id.
            return r.Models.Count > 0 ? r.Models[0] : null;
        }

        public async Task<IReadOnlyList<Maschine>> SucheMaschinenAsync(string suchtext, int limit = 20)
        {
            // The checks run before any request, so blank text or an out-of-range limit never
            // reaches the server.
            if (string.IsNullOrWhiteSpace(suchtext))
                throw new ArgumentException("Der Suchtext darf nicht leer sein.", nameof(suchtext));

            // Accepted limits are 1 to 100 inclusive; 0 or 101 throw.
            if (limit < 1 || limit > 100)
                throw new ArgumentOutOfRangeException(nameof(limit), "Das Limit muss zwischen 1 und 100 liegen.");

            // Surrounding blanks are removed and the text is wrapped for a contains-match, for
            // example "  P-12 " becomes "%P-12%".
            var pattern = $"%{suchtext.Trim()}%";

            // The firm filter and the Or group are combined, so a machine matches when any of
            // name, internal id or serial number contains the text. ILike ignores case, so "p-12"
            // also finds "XP-120". Results are sorted by name and capped at limit.
            var r = await _db.Client.From<Maschine>()
                .Where(x => x.Firma_Id == FirmaId)
                .Or(new List<IPostgrestQueryFilter>
                {
                    new QueryFilter("maschinen_name", Operator.ILike, pattern),
                    new QueryFilter("interne_id", Operator.ILike, pattern),
                    new QueryFilter("seriennummer", Operator.ILike, pattern)
                })
                .Order(x => x.MaschinenName, Ordering.Ascending)
                .Limit(limit)
                .Get();

            // An empty list is returned when nothing matches.
            return r.Models;
        }

        public async Task<Maschine> AddMaschineAsync(Maschine m)
        {
            // Firma_Id and User_Id are overwritten on the caller's object whatever it held before.
            // The two timestamps come from separate clock reads.
            m.Firma_Id = FirmaId;
            m.User_Id = UserId;
            m.ErstelltAm = DateTime.UtcNow;
            m.GeaendertAm = DateTime.UtcNow;
            var r = await _db.Client.From<Maschine>().Insert(m);
            // The row returned by the insert is handed back, not m, so server-assigned values such
            // as the Id come from it. An empty response makes the index throw.
            return r.Models[0];
        }

        public async Task<Maschine> UpdateMaschineAsync(Maschine m)
        {
            // Only GeaendertAm is refreshed. Firma_Id, User_Id and ErstelltAm are sent as the
            // caller's object holds them.
            m.GeaendertAm = DateTime.UtcNow;
            var r = await _db.Client.From<Maschine>().Update(m);
            return r.Models[0];
        }

        public async Task DeleteMaschineAsync(int id)
        {
            // When no row matches both id and firm, the delete affects nothing and no error is
            // raised here.
            await _db.Client.From<Maschine>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ==================== Kategorien ====================
        public async Task<List<MaschineKategorie>> GetKategorienAsync()
        {
            // Categories are sorted by Name and returned as a plain List rather than an observable
            // collection.
            var r = await _db.Client.From<MaschineKategorie>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Name, Ordering.Ascending)
                .Get();
            return r.Models;
        }

        public async Task<MaschineKategorie> AddKategorieAsync(MaschineKategorie k)
        {
            // Categories get firm and creation time only; there is no user or change stamp.
            k.Firma_Id = FirmaId;
            k.ErstelltAm = DateTime.UtcNow;
            var r = await _db.Client.From<MaschineKategorie>().Insert(k);
            return r.Models[0];
        }

        public async Task<MaschineKategorie> UpdateKategorieAsync(MaschineKategorie k)
        {
            // The category is sent unchanged; no change timestamp is set here.
            var r = await _db.Client.From<MaschineKategorie>().Update(k);
            return r.Models[0];
        }

        public async Task DeleteKategorieAsync(int id)
        {
            await _db.Client.From<MaschineKategorie>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ==================== Wartungsaufgaben ====================
        public async Task<ObservableCollection<Wartungsaufgabe>> GetWartungsaufgabenAsync()
        {
            // Earliest NaechsterTermin first, so the task due soonest heads the list.
            var r = await _db.Client.From<Wartungsaufgabe>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.NaechsterTermin, Ordering.Ascending)
                .Get();
            return new ObservableCollection<Wartungsaufgabe>(r.Models);
        }

        public async Task<List<Wartungsaufgabe>> GetWartungsaufgabenByMaschineAsync(int maschineId)
        {
            // Tasks of one machine within this firm, in due order.
            var r = await _db.Client.From<Wartungsaufgabe>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MaschineId == maschineId)
                .Order(x => x.NaechsterTermin, Ordering.Ascending)
                .Get();
            return r.Models;
        }

        public async Task<Wartungsaufgabe?> GetWartungsaufgabeByIdAsync(int id)
        {
            var r = await _db.Client.From<Wartungsaufgabe>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            // Null when the id is unknown or belongs to another firm.
            return r.Models.Count > 0 ? r.Models[0] : null;
        }

        public async Task<Wartungsaufgabe> AddWartungsaufgabeAsync(Wartungsaufgabe w)
        {
            // Firm, user and both timestamps are stamped before the defaults step, so
            // ApplyAnlageDefaults sees them already set.
            w.Firma_Id = FirmaId;
            w.User_Id = UserId;
            w.ErstelltAm = DateTime.UtcNow;
            w.GeaendertAm = DateTime.UtcNow;

            // Defaults are applied only to tasks that were never carried out; a task that arrives
            // with LetzteDurchfuehrung keeps the caller's values.
            if (w.LetzteDurchfuehrung == null)
                w.ApplyAnlageDefaults();

            // The first returned row is used for the follow-up check.
            var r = await _db.Client.From<Wartungsaufgabe>().Insert(w);
            var result = r.Models[0];

            // The check is repeated on the row as the insert returned it. Only when that row still
            // has no LetzteDurchfuehrung and Wartungsaufgabe.IstOffen is false for its Status are
            // the defaults applied again.
            if (result.LetzteDurchfuehrung == null && !Wartungsaufgabe.IstOffen(result.Status))
            {
                result.ApplyAnlageDefaults();
                // Saves the corrected row with a second request, which also refreshes GeaendertAm;
                // the updated row is what the caller receives.
                return await UpdateWartungsaufgabeAsync(result);
            }

            return result;
        }

        public async Task<Wartungsaufgabe> UpdateWartungsaufgabeAsync(Wartungsaufgabe w)
        {
            // Only the change time is stamped; all other fields go out as given.
            w.GeaendertAm = DateTime.UtcNow;
            var r = await _db.Client.From<Wartungsaufgabe>().Update(w);
            return r.Models[0];
        }

        public async Task DeleteWartungsaufgabeAsync(int id)
        {
            await _db.Client.From<Wartungsaufgabe>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ==================== Objekt-Termine ====================
        public async Task<ObservableCollection<ObjektTermin>> GetObjektTermineAsync()
        {
            // Appointments sorted by Datum, oldest first.
            var r = await _db.Client.From<ObjektTermin>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Datum, Ordering.Ascending)
                .Get();
            return new ObservableCollection<ObjektTermin>(r.Models);
        }

        public async Task<List<ObjektTermin>> GetObjektTermineByMaschineAsync(int maschineId)
        {
            // One machine's appointments within this firm, oldest Datum first.
            var r = await _db.Client.From<ObjektTermin>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MaschineId == maschineId)
                .Order(x => x.Datum, Ordering.Ascending)
                .Get();
            return r.Models;
        }

        public async Task<ObjektTermin?> GetObjektTerminByIdAsync(int id)
        {
            var r = await _db.Client.From<ObjektTermin>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return r.Models.Count > 0 ? r.Models[0] : null;
        }

        public async Task<ObjektTermin> AddObjektTerminAsync(ObjektTermin t)
        {
            // Same stamping pattern as machines: firm, user and both timestamps are overwritten.
            t.Firma_Id = FirmaId;
            t.User_Id = UserId;
            t.ErstelltAm = DateTime.UtcNow;
            t.GeaendertAm = DateTime.UtcNow;
            var r = await _db.Client.From<ObjektTermin>().Insert(t);
            return r.Models[0];
        }

        public async Task<ObjektTermin> UpdateObjektTerminAsync(ObjektTermin t)
        {
            // Only GeaendertAm is refreshed before the update.
            t.GeaendertAm = DateTime.UtcNow;
            var r = await _db.Client.From<ObjektTermin>().Update(t);
            return r.Models[0];
        }

        public async Task DeleteObjektTerminAsync(int id)
        {
            await _db.Client.From<ObjektTermin>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ==================== Wartungsvorlagen ====================
        public async Task<List<Wartungsvorlage>> GetWartungsvorlagenAsync()
        {
            // Maintenance templates sorted by Name.
            var r = await _db.Client.From<Wartungsvorlage>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Name, Ordering.Ascending)
                .Get();
            return r.Models;
        }

        public async Task<Wartungsvorlage> AddWartungsvorlageAsync(Wartungsvorlage v)
        {
            // Templates get firm and creation time only; updates change nothing but the sent
            // fields.
            v.Firma_Id = FirmaId;
            v.ErstelltAm = DateTime.UtcNow;
            var r = await _db.Client.From<Wartungsvorlage>().Insert(v);
            return r.Models[0];
        }

        public async Task<Wartungsvorlage> UpdateWartungsvorlageAsync(Wartungsvorlage v)
        {
            var r = await _db.Client.From<Wartungsvorlage>().Update(v);
            return r.Models[0];
        }

        public async Task DeleteWartungsvorlageAsync(int id)
        {
            await _db.Client.From<Wartungsvorlage>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ==================== Reparaturen ====================
        public async Task<ObservableCollection<Reparatur>> GetReparaturenAsync()
        {
            // Newest reported repair first. Rows marked as deleted are not filtered out here;
            // callers such as GetAbrechenbareReparaturenAsync and GetAlleGeplantenEinsaetzeAsync
            // drop them themselves.
            var r = await _db.Client.From<Reparatur>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.GemeldetAm, Ordering.Descending)
                .Get();
            return new ObservableCollection<Reparatur>(r.Models);
        }

        public async Task<List<Reparatur>> GetReparaturenByMaschineAsync(int maschineId)
        {
            var r = await _db.Client.From<Reparatur>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MaschineId == maschineId)
                .Order(x => x.GemeldetAm, Ordering.Descending)
                .Get();
            return r.Models;
        }

        public async Task<List<Reparatur>> GetReparaturenByQuelleDokumentAsync(int dokumentId)
        {
            // The source-document column is addressed by its database name quelle_dokument_id
            // through Filter; results are in ascending Id order, i.e. creation order if ids grow.
            var result = await _db.Client.From<Reparatur>()
                .Where(x => x.Firma_Id == FirmaId)
                .Filter("quelle_dokument_id", Operator.Equals, dokumentId)
                .Order(x => x.Id, Ordering.Ascending)
                .Get();
            return result.Models;
        }

        public async Task<List<string>> GetLaufkartenNummernAsync(int jahr)
        {
            // Every Laufkarte of this firm for the given year is read in full; only the numbers
            // are kept.
            var karten = await _db.Client.From<ReparaturLaufkarte>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Jahr == jahr)
                .Get();

            // Blank numbers are dropped. No de-duplication or sorting is done, so the list follows
            // the order of the response.
            return karten.Models.Select(k => k.LaufkartenNr).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        }

        public async Task<List<string>> GetReparaturOrdnerAsync()
        {
            // Loads all repairs of the firm, deleted-marked ones included, and derives the folder
            // names in memory.
            var reparaturen = await GetReparaturenAsync();
            // Blank folders are dropped and Distinct uses the default case-sensitive comparison,
            // while sorting ignores case; "Halle" and "halle" both stay and end up next to each
            // other.
            return reparaturen
                .Select(r => r.Ordner)
                .Where(o => !string.IsNullOrWhiteSpace(o))
                .Distinct()
                .OrderBy(o => o, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public async Task<Reparatur?> GetReparaturByIdAsync(int id)
        {
            var r = await _db.Client.From<Reparatur>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            // Null for an unknown id or one belonging to another firm.
            return r.Models.Count > 0 ? r.Models[0] : null;
        }

        public async Task<Reparatur?> GetReparaturByLaufkartenNrAsync(string laufkartenNr)
        {
            // Blank input returns null without a request.
            if (string.IsNullOrWhiteSpace(laufkartenNr))
                return null;

            // Trimmed and upper-cased, so " rep-7 " is looked up as "REP-7"; stored numbers must
            // be in that form to match.
            laufkartenNr = NormalisiereLaufkartenNr(laufkartenNr);

            // Laufkarten are searched within this firm only, by exact number.
            var karten = await _db.Client.From<ReparaturLaufkarte>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.LaufkartenNr == laufkartenNr.Trim())
                .Get();

            // Exactly one card must match; none or several give null. The repair is then loaded by
            // the card's ReparaturId in a second, firm-scoped request, which can itself return
            // null.
            return karten.Models.Count == 1
                ? await GetReparaturByIdAsync(karten.Models[0].ReparaturId)
                : null;
        }

        public async Task<Reparatur?> GetReparaturByLaufkartenLfdNrAsync(int jahr, int lfdNr)
        {
            // Zero or negative year or running number returns null without a request.
            if (jahr <= 0 || lfdNr <= 0)
                return null;

            // The card is identified by year and running number together.
            var karten = await _db.Client.From<ReparaturLaufkarte>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Jahr == jahr)
                .Where(x => x.LfdNr == lfdNr)
                .Get();

            // Same rule as the lookup by number: one card exactly, then a second request for its
            // repair.
            return karten.Models.Count == 1
                ? await GetReparaturByIdAsync(karten.Models[0].ReparaturId)
                : null;
        }

        public async Task<ReparaturLaufkarte?> GetLaufkarteByNummerAsync(string laufkartenNr)
        {
            if (string.IsNullOrWhiteSpace(laufkartenNr))
                return null;

            // Same normalization as the repair lookup, so case and surrounding blanks in the input
            // do not matter.
            var nummer = NormalisiereLaufkartenNr(laufkartenNr);
            var karten = await _db.Client.From<ReparaturLaufkarte>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.LaufkartenNr == nummer)
                .Get();

            // Null unless exactly one card has this number in this firm.
            return karten.Models.Count == 1 ? karten.Models[0] : null;
        }

        public async Task<ReparaturLaufkarte?> GetLaufkarteByLfdNrAsync(int jahr, int lfdNr)
        {
            // Non-positive year or running number returns null.
            if (jahr <= 0 || lfdNr <= 0)
                return null;

            var karten = await _db.Client.From<ReparaturLaufkarte>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Jahr == jahr)
                .Where(x => x.LfdNr == lfdNr)
                .Get();

            // The card itself is returned, not its repair; duplicates give null.
            return karten.Models.Count == 1 ? karten.Models[0] : null;
        }

        public async Task<bool> SetLaufkartenNummerWennLeerAsync(int reparaturId, string laufkartenNr)
        {
            // Without a valid repair, a loaded firm and a non-blank number nothing is sent and
            // false is returned.
            if (reparaturId <= 0 || FirmaId <= 0 || string.IsNullOrWhiteSpace(laufkartenNr))
                return false;

            // The number goes to the server trimmed and upper-cased.
            var nummer = NormalisiereLaufkartenNr(laufkartenNr);
            // The server function decides whether the number is written; per its name it sets the
            // number only when none is set yet, and it answers with a boolean.
            var antwort = await _db.Client.Rpc("mv_setze_laufkarten_nummer_wenn_leer", new Dictionary<string, object?>
            {
                ["p_reparatur_id"] = reparaturId,
                ["p_firma_id"] = FirmaId,
                ["p_laufkarten_nr"] = nummer
            });

            // Surrounding whitespace and quote characters are stripped, so both a bare true and a
            // JSON string "true" are read the same.
            var inhalt = antwort?.Content?.Trim().Trim('"');
            // bool.TryParse ignores case; any answer that is not a boolean, including a null
            // response or content, counts as false.
            return bool.TryParse(inhalt, out var gesetzt) && gesetzt;
        }

        public async Task<bool> DeaktiviereLaufkarteAsync(int reparaturId, string? benutzerName = null)
        {
            // Guarded like the other Laufkarten RPCs: bad repair id or no firm gives false with no
            // call.
            if (reparaturId <= 0 || FirmaId <= 0)
                return false;

            // The employee name is sent trimmed, or as an empty string when none was given, so the
            // parameter is never null.
            var antwort = await _db.Client.Rpc("mv_deaktiviere_laufkarte", new Dictionary<string, object?>
            {
                ["p_reparatur_id"] = reparaturId,
                ["p_firma_id"] = FirmaId,
                ["p_mitarbeiter_name"] = benutzerName?.Trim() ?? ""
            });

            // A missing or non-boolean answer counts as not deactivated.
            var inhalt = antwort?.Content?.Trim().Trim('"');
            return bool.TryParse(inhalt, out var deaktiviert) && deaktiviert;
        }

        public async Task<bool> ReaktiviereLaufkarteAsync(int reparaturId, string? benutzerName = null)
        {
            // Same guard, parameters and answer reading as the deactivation call, against the
            // reactivation function.
            if (reparaturId <= 0 || FirmaId <= 0)
                return false;

            var antwort = await _db.Client.Rpc("mv_reaktiviere_laufkarte", new Dictionary<string, object?>
            {
                ["p_reparatur_id"] = reparaturId,
                ["p_firma_id"] = FirmaId,
                ["p_mitarbeiter_name"] = benutzerName?.Trim() ?? ""
            });

            // Only an answer that parses as true reports success.
            var inhalt = antwort?.Content?.Trim().Trim('"');
            return bool.TryParse(inhalt, out var reaktiviert) && reaktiviert;
        }

        public async Task<List<ReparaturLaufkarte>> GetReparaturLaufkartenAsync(int reparaturId)
        {
            // Returns an empty list rather than null for invalid input or when no firm is loaded.
            if (reparaturId <= 0 || FirmaId <= 0)
                return new();

            // All cards of one repair, newest ErstelltAm first, so the current follow-up card is
            // normally at the top.
            var antwort = await _db.Client.From<ReparaturLaufkarte>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.ReparaturId == reparaturId)
                .Order(x => x.ErstelltAm, Ordering.Descending)
                .Get();

            return antwort.Models;
        }

        public async Task<ReparaturLaufkarte?> ErstelleFolgelaufkarteAsync(
            int reparaturId, string? praefix, string? benutzerName = null)
        {
            // Invalid repair id or missing firm gives null without calling the server.
            if (reparaturId <= 0 || FirmaId <= 0)
                return null;

            // The prefix is normalized and checked before the call; an invalid prefix throws
            // ArgumentException here and no RPC is made.
            var antwort = await RpcZeilenAsync<ReparaturLaufkarte>(
                "mv_erstelle_folgelaufkarte",
                new Dictionary<string, object?>
                {
                    ["p_reparatur_id"] = reparaturId,
                    ["p_firma_id"] = FirmaId,
                    ["p_praefix"] = NormalisiereFolgelaufkartenPraefix(praefix),
                    ["p_mitarbeiter_name"] = benutzerName?.Trim() ?? ""
                });

            // The RPC must answer with exactly one card; an empty, null or multi-row answer gives
            // null.
            return antwort != null && antwort.Count == 1 ? antwort[0] : null;
        }

        /// <summary>Die Zeilen einer RPC, nach den Spaltennamen der Modelle gelesen.</summary>
        private async Task<List<T>?> RpcZeilenAsync<T>(string rpc, Dictionary<string, object?> parameter)
            => Newtonsoft.Json.JsonConvert.DeserializeObject<List<T>>(
                (await _db.Client.Rpc(rpc, parameter)).Content ?? "[]", PostgrestLesen.Einstellungen());

        private static string NormalisiereFolgelaufkartenPraefix(string? praefix)
        {
            // A blank prefix falls back to "REP"; otherwise it is trimmed and upper-cased, for
            // example " ab1 " becomes "AB1".
            var normalisiert = string.IsNullOrWhiteSpace(praefix) ? "REP" : praefix.Trim().ToUpperInvariant();
            // The normalized form is what AgScanPayload.IstGueltigesPraefix checks, so lower-case
            // input is accepted when its upper-case form passes.
            if (!AgScanPayload.IstGueltigesPraefix(normalisiert))
                throw new ArgumentException("Das Laufkarten-Präfix muss aus 2–5 Buchstaben oder Ziffern bestehen.", nameof(praefix));
            return normalisiert;
        }

        /// <summary>
        /// Null becomes an empty string; every other value is trimmed and upper-cased with
        /// invariant culture so lookups do not depend on the machine's locale.
        /// </summary>
        private static string NormalisiereLaufkartenNr(string? laufkartenNr)
            => laufkartenNr?.Trim().ToUpperInvariant() ?? "";

        public async Task<Reparatur> AddReparaturAsync(Reparatur r)
        {
            // Firm and user are overwritten on the caller's repair before saving.
            r.Firma_Id = FirmaId;
            r.User_Id = UserId;
            // A given Laufkarten number is stored in normalized form so the lookups above find it;
            // blank ones are left as they are.
            if (!string.IsNullOrWhiteSpace(r.LaufkartenNr))
                r.LaufkartenNr = NormalisiereLaufkartenNr(r.LaufkartenNr);
            r.ErstelltAm = DateTime.UtcNow;
            r.GeaendertAm = DateTime.UtcNow;

            var result = await _db.Client.From<Reparatur>().Insert(r);
            // The new Id is copied onto the caller's object as well, so code holding r can keep
            // using it after the insert.
            r.Id = result.Models[0].Id;
            // The returned row, not the caller's object, is handed back.
            return result.Models[0];
        }

        public async Task<Reparatur> UpdateReparaturAsync(Reparatur r)
        {
            // Normalization is repeated on update so numbers edited later stay in the searchable
            // form.
            if (!string.IsNullOrWhiteSpace(r.LaufkartenNr))
                r.LaufkartenNr = NormalisiereLaufkartenNr(r.LaufkartenNr);
            r.GeaendertAm = DateTime.UtcNow;
            // Sends the whole repair; fields such as Firma_Id and User_Id go out as the caller
            // holds them.
            var res = await _db.Client.From<Reparatur>().Update(r);
            return res.Models[0];
        }

        public async Task<Reparatur?> BucheAusschussAsync(
            int reparaturId, decimal menge, int? mitarbeiterId, string? mitarbeiterName,
            DateTime zeitpunkt, Guid requestId)
        {
            // Every precondition must hold: positive repair id, a loaded firm, a non-empty request
            // id and a quantity accepted by AusschussBuchungRegeln.IstPersistierbar. Otherwise
            // null is returned without a call.
            if (reparaturId <= 0 || FirmaId <= 0 || requestId == Guid.Empty
                || !Maschinenverwaltung.AusschussBuchungRegeln.IstPersistierbar(menge))
            {
                return null;
            }

            // The request id travels with the booking to the server function; the repair row
            // returned by the RPC is read back through RpcZeilenAsync. An absent employee id is
            // sent as null and a missing name as an empty string.
            var antwort = await RpcZeilenAsync<Reparatur>(
                "mv_buche_ausschuss",
                new Dictionary<string, object?>
                {
                    ["p_reparatur_id"] = reparaturId,
                    ["p_firma_id"] = FirmaId,
                    ["p_menge"] = menge,
                    ["p_mitarbeiter_id"] = mitarbeiterId.HasValue ? mitarbeiterId.Value : null,
                    ["p_mitarbeiter_name"] = mitarbeiterName?.Trim() ?? "",
                    ["p_zeitpunkt"] = zeitpunkt,
                    ["p_request_id"] = requestId
                });

            // The updated repair is returned only when the RPC answers with exactly one row;
            // otherwise null.
            return antwort != null && antwort.Count == 1 ? antwort[0] : null;
        }

        public async Task DeleteReparaturAsync(int id)
        {
            // Soft-Delete: Zeile bleibt erhalten und wird nur als geloescht markiert.
            var r = (await _db.Client.From<Reparatur>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get()).Models.FirstOrDefault();
            // An unknown repair, one of another firm or one already marked deleted is left
            // untouched, so the first deletion time and user are kept.
            if (r == null || r.IstGeloescht)
                return;
            // The deletion time is UTC, like the other stamps in this class.
            r.GeloeschtAm = DateTime.UtcNow;
            // The display name is preferred, then the user name, then an empty string. Only null
            // falls through, so an empty display name is stored as empty.
            r.GeloeschtVon = _db.CurrentBenutzerFirma?.AnzeigeName
                             ?? _db.CurrentBenutzerFirma?.Benutzername ?? "";
            // The row is rewritten with the deletion marks instead of being removed, so its
            // Laufkarten, times and parts stay linked.
            await _db.Client.From<Reparatur>().Update(r);
        }

        // ==================== Materialien ====================
        public async Task<ObservableCollection<MaschinenMaterial>> GetMaterialienAsync()
        {
            // Materials of the firm sorted by MaterialName.
            var r = await _db.Client.From<MaschinenMaterial>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.MaterialName, Ordering.Ascending)
                .Get();
            return new ObservableCollection<MaschinenMaterial>(r.Models);
        }

        public async Task<MaschinenMaterial> AddMaterialAsync(MaschinenMaterial m)
        {
            // Materials get firm and both timestamps but no user id.
            m.Firma_Id = FirmaId;
            m.ErstelltAm = DateTime.UtcNow;
            m.GeaendertAm = DateTime.UtcNow;
            var r = await _db.Client.From<MaschinenMaterial>().Insert(m);
            return r.Models[0];
        }

        public async Task<MaschinenMaterial> UpdateMaterialAsync(MaschinenMaterial m)
        {
            // Only the change time is refreshed before the whole material is sent.
            m.GeaendertAm = DateTime.UtcNow;
            var r = await _db.Client.From<MaschinenMaterial>().Update(m);
            return r.Models[0];
        }

        public async Task DeleteMaterialAsync(int id)
        {
            await _db.Client.From<MaschinenMaterial>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ==================== Ersatzteile ====================
        public async Task<ObservableCollection<MaschinenErsatzteil>> GetErsatzteileAsync()
        {
            // Spare parts sorted by Name; each call returns a new collection.
            var r = await _db.Client.From<MaschinenErsatzteil>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Name, Ordering.Ascending)
                .Get();
            return new ObservableCollection<MaschinenErsatzteil>(r.Models);
        }

        public async Task<MaschinenErsatzteil> AddErsatzteilAsync(MaschinenErsatzteil e)
        {
            // Firm and timestamps are stamped on the caller's object before the insert.
            e.Firma_Id = FirmaId;
            e.ErstelltAm = DateTime.UtcNow;
            e.GeaendertAm = DateTime.UtcNow;
            var r = await _db.Client.From<MaschinenErsatzteil>().Insert(e);
            return r.Models[0];
        }

        public async Task<MaschinenErsatzteil> UpdateErsatzteilAsync(MaschinenErsatzteil e)
        {
            // Used directly by callers and also by SaveReparaturKomplettAsync's stock handling,
            // which updates MaschinenErsatzteil rows itself without this method.
            e.GeaendertAm = DateTime.UtcNow;
            var r = await _db.Client.From<MaschinenErsatzteil>().Update(e);
            return r.Models[0];
        }

        public async Task DeleteErsatzteilAsync(int id)
        {
            await _db.Client.From<MaschinenErsatzteil>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ==================== Objekt-Dokumente ====================
        public async Task<List<MaschinenDokument>> GetDokumenteByMaschineAsync(int maschineId)
        {
            // Documents of one machine, newest first by creation time.
            var r = await _db.Client.From<MaschinenDokument>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MaschineId == maschineId)
                .Order(x => x.ErstelltAm, Ordering.Descending)
                .Get();
            return r.Models;
        }

        public async Task<MaschinenDokument> AddDokumentAsync(MaschinenDokument d)
        {
            // Documents get firm and creation time only.
            d.Firma_Id = FirmaId;
            d.ErstelltAm = DateTime.UtcNow;
            var r = await _db.Client.From<MaschinenDokument>().Insert(d);
            return r.Models[0];
        }

        public async Task DeleteDokumentAsync(int id)
        {
            await _db.Client.From<MaschinenDokument>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ==================== Zentrale Dokumentenablage: Objekt-Zuordnungen ====================
        public async Task<List<ObjektDokument>> GetObjektDokumenteByMaschineAsync(int maschineId)
        {
            // Assignments from the central document store to one machine, most recently assigned
            // first.
            var r = await _db.Client.From<ObjektDokument>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MaschineId == maschineId)
                .Order(x => x.ZugewiesenAm, Ordering.Descending)
                .Get();
            return r.Models;
        }

        /// <summary>
        /// Lookup and insert are two separate requests.
        /// </summary>
        public async Task<ObjektDokument> AddObjektDokumentAsync(int maschineId, int dokumentId)
        {
            // Idempotent: existiert die Zuordnung bereits, wird sie unveraendert geliefert.
            var vorhanden = await _db.Client.From<ObjektDokument>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MaschineId == maschineId)
                .Where(x => x.DokumentId == dokumentId)
                .Get();

            // An existing assignment of the same document to the same machine in this firm is
            // returned as is, so repeated calls create no duplicate.
            if (vorhanden.Models.Count > 0)
                return vorhanden.Models[0];

            // The new assignment is built here from the ids, so the caller passes no model and the
            // firm and time come from this class.
            var neu = new ObjektDokument
            {
                Firma_Id = FirmaId,
                MaschineId = maschineId,
                DokumentId = dokumentId,
                ZugewiesenAm = DateTime.UtcNow
            };
            // The inserted row with its server-assigned Id is returned.
            var r = await _db.Client.From<ObjektDokument>().Insert(neu);
            return r.Models[0];
        }

        public async Task DeleteObjektDokumentAsync(int id)
        {
            await _db.Client.From<ObjektDokument>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        // ==================== Historie ====================
        public async Task<List<MaschinenHistorie>> GetHistorieByMaschineAsync(int maschineId)
        {
            // History entries of one machine, newest Zeitpunkt first.
            var r = await _db.Client.From<MaschinenHistorie>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MaschineId == maschineId)
                .Order(x => x.Zeitpunkt, Ordering.Descending)
                .Get();
            return r.Models;
        }

        public async Task<MaschinenHistorie> AddHistorieAsync(MaschinenHistorie h)
        {
            // The timestamp is always set here, so any time the caller put on the entry is
            // replaced by the current UTC time.
            h.Firma_Id = FirmaId;
            h.Zeitpunkt = DateTime.UtcNow;
            var r = await _db.Client.From<MaschinenHistorie>().Insert(h);
            return r.Models[0];
        }

        // ==================== Reparatur-Detail (Arbeitszeiten, Ersatzteile, Mitarbeiter) ====================
        public async Task<List<Reparatur>> GetAbrechenbareReparaturenAsync()
        {
            // Loads all repairs of the firm and filters in memory.
            var all = await GetReparaturenAsync();
            // A repair is billable only when it is not marked deleted, not yet billed and
            // Reparatur.IstAbgeschlossenStatus accepts its status.
            return all.Where(r => !r.IstGeloescht && !r.IstAbgerechnet
                               && Reparatur.IstAbgeschlossenStatus(r.Status)).ToList();
        }

        public async Task<List<ReparaturArbeitszeit>> GetReparaturArbeitszeitenAsync(int reparaturId)
        {
            // Work time rows of one repair, in Datum order.
            var r = await _db.Client.From<ReparaturArbeitszeit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.ReparaturId == reparaturId)
                .Order(x => x.Datum, Ordering.Ascending)
                .Get();
            return r.Models;
        }

        public async Task<List<ReparaturZeitEreignis>> GetReparaturZeitEreignisseAsync(int reparaturId)
        {
            // Time events of one repair in chronological order.
            var r = await _db.Client.From<ReparaturZeitEreignis>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.ReparaturId == reparaturId)
                .Order(x => x.Zeitpunkt, Ordering.Ascending)
                .Get();
            return r.Models;
        }

        public async Task<ReparaturZeitEreignis> AddReparaturZeitEreignisAsync(ReparaturZeitEreignis ereignis)
        {
            // Only firm and creation time are stamped; the caller supplies repair, employee and
            // time.
            ereignis.Firma_Id = FirmaId;
            ereignis.ErstelltAm = DateTime.UtcNow;
            var r = await _db.Client.From<ReparaturZeitEreignis>().Insert(ereignis);
            // When the insert returns no row, the caller's own event object is handed back instead
            // of throwing.
            return r.Models.FirstOrDefault() ?? ereignis;
        }

        public async Task<List<ReparaturErsatzteilPosition>> GetReparaturErsatzteileAsync(int reparaturId)
        {
            // Parts positions of one repair, in response order.
            var r = await _db.Client.From<ReparaturErsatzteilPosition>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.ReparaturId == reparaturId)
                .Get();
            return r.Models;
        }

        public async Task<List<ReparaturMitarbeiterZuordnung>> GetAlleReparaturMitarbeiterAsync()
        {
            // Every employee assignment of the firm across all repairs, unfiltered and unsorted.
            var r = await _db.Client.From<ReparaturMitarbeiterZuordnung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return r.Models;
        }

        public async Task<List<ReparaturMitarbeiterZuordnung>> GetReparaturMitarbeiterAsync(int reparaturId)
        {
            // Employee assignments of a single repair.
            var r = await _db.Client.From<ReparaturMitarbeiterZuordnung>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.ReparaturId == reparaturId)
                .Get();
            return r.Models;
        }

        public async Task SaveReparaturKomplettAsync(
            Reparatur reparatur,
            IEnumerable<ReparaturArbeitszeit> arbeitszeiten,
            IEnumerable<ReparaturErsatzteilPosition> ersatzteile,
            IEnumerable<ReparaturMitarbeiterZuordnung> mitarbeiter)
        {
            // Reparatur speichern
            Reparatur saved;
            // An Id above 0 means the repair already exists; 0 or less leads to an insert.
            if (reparatur.Id > 0)
                saved = await UpdateReparaturAsync(reparatur);
            else
                saved = await AddReparaturAsync(reparatur);

            // The saved id is copied back so the caller's object matches the stored row; the child
            // rows below are bound to repId.
            reparatur.Id = saved.Id;
            // All three child lists are replaced in order: work times, parts, employees. Each
            // delete and insert is its own request.
            int repId = saved.Id;

            // Arbeitszeiten: alle löschen und neu schreiben
            await _db.Client.From<ReparaturArbeitszeit>()
                .Where(x => x.ReparaturId == repId)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();

            // Old work times were removed just before, so each entry is inserted as a new row with
            // its Id reset to 0 and its repair, firm and timestamps overwritten on the caller's
            // objects.
            foreach (var az in arbeitszeiten)
            {
                az.Id = 0;
                az.ReparaturId = repId;
                az.Firma_Id = FirmaId;
                az.ErstelltAm = DateTime.UtcNow;
                az.GeaendertAm = DateTime.UtcNow;
                await _db.Client.From<ReparaturArbeitszeit>().Insert(az);
            }

            // Ersatzteile: alle löschen und neu schreiben.
            // Der Lagerbestand wird pro Position hoechstens einmal reduziert (LagerReduziert).
            await _db.Client.From<ReparaturErsatzteilPosition>()
                .Where(x => x.ReparaturId == repId)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();

            foreach (var et in ersatzteile)
            {
                // Same reset as for work times: the position becomes a new row for repId.
                et.Id = 0;
                et.ReparaturId = repId;
                et.Firma_Id = FirmaId;
                et.ErstelltAm = DateTime.UtcNow;
                et.GeaendertAm = DateTime.UtcNow;

                // Stock is reduced only for positions linked to a catalogue part and not yet
                // reduced, so positions re-saved with LagerReduziert already true leave stock as
                // it is.
                if (et.ErsatzteilId is > 0 && !et.LagerReduziert)
                {
                    // The part is read within this firm; a part id from another firm or a removed
                    // part yields null and the stock step is skipped.
                    var lager = (await _db.Client.From<MaschinenErsatzteil>()
                        .Where(x => x.Id == et.ErsatzteilId!.Value)
                        .Where(x => x.Firma_Id == FirmaId)
                        .Get()).Models.FirstOrDefault();
                    if (lager != null)
                    {
                        // Stock never drops below 0: 3 in stock with Menge 5 becomes 0, 10 with
                        // Menge 2.5 becomes 7.5. Menge is a decimal converted to double for the
                        // subtraction.
                        lager.Lagerbestand = Math.Max(0, lager.Lagerbestand - (double)et.Menge);
                        await _db.Client.From<MaschinenErsatzteil>().Update(lager);
                        // The flag is set before the position is inserted, so the stored row
                        // records the reduction and the next save will not reduce again. When the
                        // part was not found the flag stays false.
                        et.LagerReduziert = true;
                    }
                }

                // The position is inserted with the flag as set above.
                await _db.Client.From<ReparaturErsatzteilPosition>().Insert(et);
            }

            // Mitarbeiter: alle löschen und neu schreiben
            await _db.Client.From<ReparaturMitarbeiterZuordnung>()
                .Where(x => x.ReparaturId == repId)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();

            // Employee assignments are replaced the same way; only ErstelltAm is stamped, as these
            // rows carry no change time.
            foreach (var mit in mitarbeiter)
            {
                mit.Id = 0;
                mit.ReparaturId = repId;
                mit.Firma_Id = FirmaId;
                mit.ErstelltAm = DateTime.UtcNow;
                await _db.Client.From<ReparaturMitarbeiterZuordnung>().Insert(mit);
            }
        }

        public async Task MarkReparaturAbgerechnetAsync(int reparaturId, int? rechnungDokumentId, string rechnungNummer)
        {
            // Reads the repair within this firm; an unknown id ends the call without error.
            var r = await GetReparaturByIdAsync(reparaturId);
            if (r == null) return;
            r.IstAbgerechnet = true;
            r.AbgerechnetAm = DateTime.UtcNow;
            // The billing flag, time, status, invoice document and number are set together so the
            // repair leaves the billable list in GetAbrechenbareReparaturenAsync.
            r.Status = ReparaturStatus.Abgerechnet;
            r.RechnungDokumentId = rechnungDokumentId;
            // A null invoice number is stored as an empty string.
            r.RechnungNummer = rechnungNummer ?? "";
            // Saved through UpdateReparaturAsync, which also normalizes the Laufkarten number and
            // stamps GeaendertAm.
            await UpdateReparaturAsync(r);
        }

        // ==================== Reparatur-Problem-Vorlagen ====================
        public async Task<List<ReparaturProblemVorlage>> GetReparaturProblemVorlagenAsync()
        {
            // Problem templates of the firm sorted by Problemname.
            var r = await _db.Client.From<ReparaturProblemVorlage>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Problemname, Ordering.Ascending)
                .Get();
            return r.Models;
        }

        public async Task<ReparaturProblemVorlage?> GetReparaturProblemVorlageByIdAsync(int id)
        {
            // Null for an unknown id or one of another firm.
            var r = await _db.Client.From<ReparaturProblemVorlage>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return r.Models.Count > 0 ? r.Models[0] : null;
        }

        public async Task<ReparaturProblemVorlage> AddReparaturProblemVorlageAsync(ReparaturProblemVorlage v)
        {
            // Firm and both timestamps are stamped on the caller's template.
            v.Firma_Id = FirmaId;
            v.ErstelltAm = DateTime.UtcNow;
            v.GeaendertAm = DateTime.UtcNow;
            var r = await _db.Client.From<ReparaturProblemVorlage>().Insert(v);
            return r.Models[0];
        }

        public async Task<ReparaturProblemVorlage> UpdateReparaturProblemVorlageAsync(ReparaturProblemVorlage v)
        {
            v.GeaendertAm = DateTime.UtcNow;
            var r = await _db.Client.From<ReparaturProblemVorlage>().Update(v);
            return r.Models[0];
        }

        public async Task<List<ReparaturProblemVorlageMedium>> GetReparaturProblemVorlageMedienAsync(int vorlageId)
        {
            // Media of one template within this firm, in Id order.
            var r = await _db.Client.From<ReparaturProblemVorlageMedium>()
                .Where(x => x.VorlageId == vorlageId)
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Id, Ordering.Ascending)
                .Get();
            return r.Models;
        }

        public async Task<ReparaturProblemVorlageMedium> AddReparaturProblemVorlageMediumAsync(ReparaturProblemVorlageMedium medium)
        {
            // Media get firm and creation time; VorlageId must already be set by the caller.
            medium.Firma_Id = FirmaId;
            medium.ErstelltAm = DateTime.UtcNow;
            var r = await _db.Client.From<ReparaturProblemVorlageMedium>().Insert(medium);
            return r.Models[0];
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
            // Steps come back in their stored Reihenfolge, which the save method below numbers
            // from 0.
            var r = await _db.Client.From<ReparaturProblemVorlageSchritt>()
                .Where(x => x.VorlageId == vorlageId)
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Reihenfolge, Ordering.Ascending)
                .Get();
            return r.Models;
        }

        public async Task SaveReparaturProblemVorlageSchritteAsync(int vorlageId, IEnumerable<ReparaturProblemVorlageSchritt> schritte)
        {
            // All existing steps of the template are removed first, so the given list becomes the
            // complete new set.
            await _db.Client.From<ReparaturProblemVorlageSchritt>()
                .Where(x => x.VorlageId == vorlageId)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();

            // Counter for the step order; it follows the order in which schritte is enumerated.
            int nr = 0;
            foreach (var schritt in schritte)
            {
                schritt.Id = 0;
                schritt.VorlageId = vorlageId;
                schritt.Firma_Id = FirmaId;
                // Positions are renumbered without gaps: three steps get 0, 1 and 2, whatever
                // values they carried before.
                schritt.Reihenfolge = nr++;
                schritt.ErstelltAm = DateTime.UtcNow;
                await _db.Client.From<ReparaturProblemVorlageSchritt>().Insert(schritt);
            }
        }

        public async Task DeleteReparaturProblemVorlageAsync(int id)
        {
            // Steps, media and parts of the template are removed before the template row, so no
            // child rows are left pointing at a removed template id.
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

            // The template row itself goes last, scoped to this firm like the child deletes.
            await _db.Client.From<ReparaturProblemVorlage>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        public async Task<List<ReparaturProblemVorlageErsatzteil>> GetReparaturProblemVorlageErsatzteileAsync(int vorlageId)
        {
            // Parts linked to one template, in response order.
            var r = await _db.Client.From<ReparaturProblemVorlageErsatzteil>()
                .Where(x => x.VorlageId == vorlageId)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return r.Models;
        }

        public async Task SaveReparaturProblemVorlageKomplettAsync(ReparaturProblemVorlage vorlage, IEnumerable<ReparaturProblemVorlageErsatzteil> ersatzteile)
        {
            ReparaturProblemVorlage saved;
            // An Id above 0 updates the template, otherwise it is inserted.
            if (vorlage.Id > 0)
                saved = await UpdateReparaturProblemVorlageAsync(vorlage);
            else
                saved = await AddReparaturProblemVorlageAsync(vorlage);

            // The caller's template receives the stored Id and firm so it matches the saved row.
            vorlage.Id = saved.Id;
            vorlage.Firma_Id = saved.Firma_Id;

            // Existing part links are removed and the given list is written as the complete new
            // set.
            await _db.Client.From<ReparaturProblemVorlageErsatzteil>()
                .Where(x => x.VorlageId == saved.Id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();

            // Each part is inserted as a new row with its Id reset and its template and firm
            // overwritten.
            foreach (var et in ersatzteile)
            {
                et.Id = 0;
                et.VorlageId = saved.Id;
                et.Firma_Id = FirmaId;
                await _db.Client.From<ReparaturProblemVorlageErsatzteil>().Insert(et);
            }
        }

        // ==================== Objekt-Felder & Merkmale ====================
        public async Task<List<ObjektFeld>> GetObjektFelderAsync(int? kategorieId = null)
        {
            // Sorted first by Reihenfolge, then by Feldname for fields sharing a position.
            var r = await _db.Client.From<ObjektFeld>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Reihenfolge, Ordering.Ascending)
                .Order(x => x.Feldname, Ordering.Ascending)
                .Get();

            // Without a category all fields are returned. With one, fields without a category are
            // included as general fields: for category 3, fields with KategorieId null or 3 are
            // kept, those of category 5 are not.
            return kategorieId == null
                ? r.Models
                : r.Models.Where(f => f.KategorieId == null || f.KategorieId == kategorieId).ToList();
        }

        public async Task<ObjektFeld> AddObjektFeldAsync(ObjektFeld f)
        {
            f.Firma_Id = FirmaId;
            f.ErstelltAm = DateTime.UtcNow;
            var r = await _db.Client.From<ObjektFeld>().Insert(f);
            // The new Id is copied onto the caller's field as well as returned.
            f.Id = r.Models[0].Id;
            return r.Models[0];
        }

        public async Task<ObjektFeld> UpdateObjektFeldAsync(ObjektFeld f)
        {
            // Unlike most updates here, this one is restricted to the field's Id and this firm.
            var res = await _db.Client.From<ObjektFeld>()
                .Where(x => x.Id == f.Id)
                .Where(x => x.Firma_Id == FirmaId)
                .Update(f);
            // When no row was updated, for example an id of another firm, the caller's field is
            // returned unchanged instead of throwing.
            return res.Models.Count > 0 ? res.Models[0] : f;
        }

        public async Task DeleteObjektFeldAsync(int id)
        {
            // The field is first looked up within this firm; an unknown or foreign field ends the
            // call without deleting anything.
            var feld = await _db.Client.From<ObjektFeld>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            if (feld.Models.Count == 0)
                return;

            // Values are deleted by FeldId alone, across every machine; the ownership check above
            // is what ties this delete to the firm.
            await _db.Client.From<ObjektFeldWert>().Where(x => x.FeldId == id).Delete();
            // The field definition is deleted after its values, so no value row is left pointing
            // at it.
            await _db.Client.From<ObjektFeld>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        public async Task<List<ObjektFeldWert>> GetObjektFeldWerteAsync(int maschineId)
        {
            // The machine must belong to this firm; otherwise an empty list comes back, because
            // the value query below filters by machine only.
            if (await GetMaschineByIdAsync(maschineId) == null)
                return new();
            var r = await _db.Client.From<ObjektFeldWert>()
                .Where(x => x.MaschineId == maschineId)
                .Get();
            return r.Models;
        }

        public async Task SaveObjektFeldWerteAsync(int maschineId, IEnumerable<ObjektFeldWert> werte)
        {
            // Values of a machine outside this firm are neither deleted nor written.
            if (await GetMaschineByIdAsync(maschineId) == null)
                return;
            // All stored values of the machine are deleted first, so the given set replaces them
            // completely.
            await _db.Client.From<ObjektFeldWert>()
                .Where(x => x.MaschineId == maschineId)
                .Delete();

            // A null werte counts as an empty set, which leaves the machine with no values.
            foreach (var w in werte ?? Enumerable.Empty<ObjektFeldWert>())
            {
                // Blank values are skipped, so clearing a field in the input removes its stored
                // value.
                if (string.IsNullOrWhiteSpace(w.Wert)) continue;
                // A fresh object is inserted with only machine, field and value copied; other
                // properties of the caller's item are not sent.
                await _db.Client.From<ObjektFeldWert>().Insert(new ObjektFeldWert
                {
                    MaschineId = maschineId,
                    FeldId = w.FeldId,
                    Wert = w.Wert
                });
            }
        }

        // ==================== Arbeitsplan ====================
        public async Task<List<ArbeitsplanVorlage>> GetArbeitsplanVorlagenAsync()
        {
            // Work plan templates of the firm sorted by Name.
            var r = await _db.Client.From<ArbeitsplanVorlage>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Name, Ordering.Ascending)
                .Get();
            return r.Models;
        }

        public async Task<ArbeitsplanVorlage?> GetArbeitsplanVorlageByIdAsync(int id)
        {
            // Null for an unknown id or one of another firm.
            var r = await _db.Client.From<ArbeitsplanVorlage>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return r.Models.Count > 0 ? r.Models[0] : null;
        }

        public async Task<ArbeitsplanVorlage?> GetArbeitsplanVorlageByArtikelnummerAsync(string artikelnummer)
        {
            // Blank article numbers give null without a request.
            if (string.IsNullOrWhiteSpace(artikelnummer))
                return null;

            // All templates of the firm are loaded and matched in memory.
            var vorlagen = await GetArbeitsplanVorlagenAsync();
            // The first active template whose trimmed article number equals the trimmed input
            // ignoring case wins; since the list is sorted by Name, the alphabetically first wins
            // when several match.
            return vorlagen.FirstOrDefault(v => v.Aktiv &&
                string.Equals(v.Artikelnummer?.Trim(), artikelnummer.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public async Task<ArbeitsplanVorlage> AddArbeitsplanVorlageAsync(ArbeitsplanVorlage v)
        {
            // Firm and both timestamps are stamped before the insert.
            v.Firma_Id = FirmaId;
            v.ErstelltAm = DateTime.UtcNow;
            v.GeaendertAm = DateTime.UtcNow;
            var r = await _db.Client.From<ArbeitsplanVorlage>().Insert(v);
            return r.Models[0];
        }

        public async Task<ArbeitsplanVorlage> UpdateArbeitsplanVorlageAsync(ArbeitsplanVorlage v)
        {
            // Only the change time is refreshed before the whole template is sent.
            v.GeaendertAm = DateTime.UtcNow;
            var r = await _db.Client.From<ArbeitsplanVorlage>().Update(v);
            return r.Models[0];
        }

        public async Task DeleteArbeitsplanVorlageAsync(int id)
        {
            // Positions are removed before their template so none remain pointing at the deleted
            // id.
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
            // Positions of one template, in SortOrder.
            var r = await _db.Client.From<ArbeitsplanVorlagePosition>()
                .Where(x => x.VorlageId == vorlageId)
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.SortOrder, Ordering.Ascending)
                .Get();
            return r.Models;
        }

        public async Task SaveArbeitsplanVorlageKomplettAsync(ArbeitsplanVorlage vorlage, IEnumerable<ArbeitsplanVorlagePosition> positionen)
        {
            // The template is updated when it has an Id above 0, otherwise inserted; positions
            // below use the id of the saved row.
            var saved = vorlage.Id > 0
                ? await UpdateArbeitsplanVorlageAsync(vorlage)
                : await AddArbeitsplanVorlageAsync(vorlage);

            // Existing positions are deleted, so the given list becomes the complete new set.
            await _db.Client.From<ArbeitsplanVorlagePosition>()
                .Where(x => x.VorlageId == saved.Id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();

            // Positions keep the SortOrder the caller gave; only Id, template and firm are
            // overwritten.
            foreach (var p in positionen)
            {
                p.Id = 0;
                p.VorlageId = saved.Id;
                p.Firma_Id = FirmaId;
                await _db.Client.From<ArbeitsplanVorlagePosition>().Insert(p);
            }
        }

        public async Task<List<AuftragArbeitsgang>> GetArbeitsgaengeByReparaturAsync(int reparaturId)
        {
            // Operations of one repair order, in SortOrder.
            var r = await _db.Client.From<AuftragArbeitsgang>()
                .Where(x => x.ReparaturId == reparaturId)
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.SortOrder, Ordering.Ascending)
                .Get();
            return r.Models;
        }

        public async Task<AuftragArbeitsgang?> GetArbeitsgangByIdAsync(int id)
        {
            // Null for an unknown id or one of another firm.
            var r = await _db.Client.From<AuftragArbeitsgang>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return r.Models.Count > 0 ? r.Models[0] : null;
        }

        public async Task<AuftragArbeitsgang?> GetArbeitsgangByTokenAsync(string qrToken)
        {
            // A blank token gives null without a request.
            if (string.IsNullOrWhiteSpace(qrToken))
                return null;

            // Exact, case-sensitive token match within this firm; the first row is taken if
            // several match.
            var r = await _db.Client.From<AuftragArbeitsgang>()
                .Where(x => x.QrToken == qrToken)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();
            return r.Models.Count > 0 ? r.Models[0] : null;
        }

        public async Task<AuftragArbeitsgang> AddArbeitsgangAsync(AuftragArbeitsgang g)
        {
            // Firm and both timestamps are stamped on the caller's operation before the insert.
            g.Firma_Id = FirmaId;
            g.ErstelltAm = DateTime.UtcNow;
            g.GeaendertAm = DateTime.UtcNow;
            var r = await _db.Client.From<AuftragArbeitsgang>().Insert(g);
            return r.Models[0];
        }

        public async Task<AuftragArbeitsgang> UpdateArbeitsgangAsync(AuftragArbeitsgang g)
        {
            // Only the change time is refreshed before the whole operation is sent.
            g.GeaendertAm = DateTime.UtcNow;
            var r = await _db.Client.From<AuftragArbeitsgang>().Update(g);
            return r.Models[0];
        }

        public async Task DeleteArbeitsgangAsync(int id)
        {
            // The operation's time bookings are removed before the operation itself.
            await _db.Client.From<ArbeitsgangZeit>()
                .Where(x => x.ArbeitsgangId == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
            await _db.Client.From<AuftragArbeitsgang>()
                .Where(x => x.Id == id)
                .Where(x => x.Firma_Id == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Passes Start and Ende of each time row through PostgrestZeit.AlsUtc in place, so every
        /// list returned by the read methods below has its times in the same form.
        /// </summary>
        private static void NormalisiereZeiten(IEnumerable<ArbeitsgangZeit> zeiten)
        {
            foreach (var z in zeiten)
            {
                z.Start = PostgrestZeit.AlsUtc(z.Start);
                z.Ende = PostgrestZeit.AlsUtc(z.Ende);
            }
        }

        public async Task<List<ArbeitsgangZeit>> GetArbeitsgangZeitenByReparaturAsync(int reparaturId)
        {
            // All booked times of one repair, in start order.
            var r = await _db.Client.From<ArbeitsgangZeit>()
                .Where(x => x.ReparaturId == reparaturId)
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Start, Ordering.Ascending)
                .Get();
            NormalisiereZeiten(r.Models);
            return r.Models;
        }

        public async Task<List<ArbeitsgangZeit>> GetArbeitsgangZeitenByArbeitsgangAsync(int arbeitsgangId)
        {
            // All booked times of one operation, in start order.
            var r = await _db.Client.From<ArbeitsgangZeit>()
                .Where(x => x.ArbeitsgangId == arbeitsgangId)
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Start, Ordering.Ascending)
                .Get();
            NormalisiereZeiten(r.Models);
            return r.Models;
        }

        public async Task<List<ArbeitsgangZeit>> GetOffeneArbeitsgangZeitenAsync(int? mitarbeiterId = null)
        {
            // Rows whose ende_zeit is null are the still-running bookings.
            var query = _db.Client.From<ArbeitsgangZeit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Filter("ende_zeit", Operator.Is, (DateTime?)null);
            // The employee filter is added only when an id is given; without it all running
            // bookings of the firm are returned, unsorted.
            if (mitarbeiterId.HasValue)
                query = query.Where(x => x.MitarbeiterId == mitarbeiterId.Value);

            var r = await query.Get();
            NormalisiereZeiten(r.Models);
            return r.Models;
        }

        public async Task<List<ArbeitsgangZeit>> GetLetzteArbeitsgangZeitenByMitarbeiterAsync(int mitarbeiterId, DateTime seitUtc)
        {
            // Bookings of one employee starting at or after seitUtc, oldest first.
            var r = await _db.Client.From<ArbeitsgangZeit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.MitarbeiterId == mitarbeiterId)
                .Where(x => x.Start >= seitUtc)
                .Order(x => x.Start, Ordering.Ascending)
                .Get();
            NormalisiereZeiten(r.Models);
            return r.Models;
        }

        public async Task<List<ArbeitsgangZeit>> GetArbeitsgangZeitenByRangeAsync(DateTime vonUtc, DateTime bisUtc)
        {
            // Half-open range on Start: a booking starting exactly at bisUtc is excluded, one
            // starting exactly at vonUtc is included.
            var r = await _db.Client.From<ArbeitsgangZeit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Start >= vonUtc)
                .Where(x => x.Start < bisUtc)
                .Order(x => x.Start, Ordering.Ascending)
                .Get();
            NormalisiereZeiten(r.Models);
            return r.Models;
        }

        public async Task<List<ReparaturArbeitszeit>> GetReparaturArbeitszeitenByRangeAsync(DateTime von, DateTime bis)
        {
            // All work time rows of the firm are loaded; the date range is applied in memory
            // below.
            var r = await _db.Client.From<ReparaturArbeitszeit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Order(x => x.Datum, Ordering.Ascending)
                .Get();

            // Only the calendar days of von and bis count and both ends are inclusive, so a bis of
            // 14:00 still includes the whole day.
            var vonTag = von.Date;
            var bisTag = bis.Date;
            return r.Models.FindAll(x =>
            {
                // Each Datum is converted to local time before taking its day. ToLocalTime treats
                // an Unspecified kind as UTC and leaves a Local value unchanged.
                var tag = x.Datum.ToLocalTime().Date;
                return tag >= vonTag && tag <= bisTag;
            });
        }
        public async Task<ArbeitsgangZeit> AddArbeitsgangZeitAsync(ArbeitsgangZeit z)
        {
            // Firm and creation time are stamped; no change time is set on insert.
            z.Firma_Id = FirmaId;
            z.ErstelltAm = DateTime.UtcNow;
            try
            {
                // A normal insert returns the stored row.
                var r = await _db.Client.From<ArbeitsgangZeit>().Insert(z);
                return r.Models[0];
            }
            catch (Supabase.Postgrest.Exceptions.PostgrestException ex) when (DbUniqueViolation.IstPostgrest(ex.Message))
            {
                // When the server reports a unique violation, the running booking of the same
                // employee, operation and phase is looked up, so a repeated start yields the
                // booking that already exists.
                var vorhanden = (await GetOffeneArbeitsgangZeitenAsync(z.MitarbeiterId))
                    .FirstOrDefault(x => x.ArbeitsgangId == z.ArbeitsgangId && x.Phase == z.Phase);
                // The existing open booking is returned in place of a new one.
                if (vorhanden != null) return vorhanden;
                // When no matching open booking is found, the original exception is rethrown with
                // its stack intact.
                throw;
            }
        }

        public async Task<ArbeitsgangZeit> UpdateArbeitsgangZeitAsync(ArbeitsgangZeit z)
        {
            // The time row is sent as given, without any stamping.
            var r = await _db.Client.From<ArbeitsgangZeit>().Update(z);
            return r.Models[0];
        }

        /// <summary>
        /// Overload for terminal activity rows: besides Start and Ende, ErstelltAm and GeaendertAm
        /// also go through PostgrestZeit.AlsUtc.
        /// </summary>
        private static void NormalisiereZeiten(IEnumerable<TerminalTaetigkeitsZeit> zeiten)
        {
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
            // Running terminal activities are the rows without ende_zeit.
            var query = _db.Client.From<TerminalTaetigkeitsZeit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Filter("ende_zeit", Operator.Is, (DateTime?)null);
            if (mitarbeiterId.HasValue)
                query = query.Where(x => x.MitarbeiterId == mitarbeiterId.Value);

            // Unlike the operation variant, these results are sorted by start time before
            // normalization.
            var r = await query.Order(x => x.Start, Ordering.Ascending).Get();
            NormalisiereZeiten(r.Models);
            return r.Models;
        }

        public async Task<List<ReparaturArbeitszeit>> GetAlleGeplantenEinsaetzeAsync()
        {
            // Repairs are loaded first to know which are not marked deleted.
            var reparaturen = await GetReparaturenAsync();
            var aktiveReparaturIds = reparaturen
                .Where(r => !r.IstGeloescht)
                .Select(r => r.Id)
                .ToHashSet();

            // Planned assignments are work time rows whose taetigkeit is exactly "Einsatz
            // geplant"; any other wording is not picked up.
            var alle = await _db.Client.From<ReparaturArbeitszeit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Filter("taetigkeit", Operator.Equals, "Einsatz geplant")
                .Order(x => x.Datum, Ordering.Ascending)
                .Get();

            // Planned assignments of deleted-marked repairs are dropped.
            return alle.Models.Where(z => aktiveReparaturIds.Contains(z.ReparaturId)).ToList();
        }

        public async Task ErsetzeGeplanteEinsaetzeAsync(Reparatur reparatur, IEnumerable<ReparaturArbeitszeit> geplanteEinsaetze)
        {
            // The repair is updated first, so it must already have an Id; this also stamps
            // GeaendertAm and normalizes its Laufkarten number.
            await UpdateReparaturAsync(reparatur);

            // Only the planned assignments of the repair are removed; work times with other
            // activities stay untouched.
            await _db.Client.From<ReparaturArbeitszeit>()
                .Where(x => x.ReparaturId == reparatur.Id)
                .Where(x => x.Firma_Id == FirmaId)
                .Filter("taetigkeit", Operator.Equals, "Einsatz geplant")
                .Delete();

            // Each planned assignment is inserted as a new row bound to the repair and firm. Its
            // taetigkeit is sent as the caller set it, so rows without "Einsatz geplant" are not
            // removed by the next replace.
            foreach (var az in geplanteEinsaetze)
            {
                az.Id = 0;
                az.ReparaturId = reparatur.Id;
                az.Firma_Id = FirmaId;
                az.ErstelltAm = DateTime.UtcNow;
                az.GeaendertAm = DateTime.UtcNow;
                await _db.Client.From<ReparaturArbeitszeit>().Insert(az);
            }
        }

        public async Task<List<TerminalTaetigkeitsZeit>> GetTerminalTaetigkeitsZeitenByRangeAsync(DateTime vonUtc, DateTime bisUtc)
        {
            // Selects activities overlapping the range: started before bisUtc and either still
            // running or ended after vonUtc. A row from 08:00 to 09:00 is excluded for a range
            // starting at 09:00, while a row still running since the day before is included.
            var r = await _db.Client.From<TerminalTaetigkeitsZeit>()
                .Where(x => x.Firma_Id == FirmaId)
                .Where(x => x.Start < bisUtc)
                .Or(new List<IPostgrestQueryFilter>
                {
                    new QueryFilter("ende_zeit", Operator.Is, null),
                    new QueryFilter("ende_zeit", Operator.GreaterThan, vonUtc)
                })
                .Order(x => x.Start, Ordering.Ascending)
                .Get();
            // After normalization the end condition is checked again in memory on the converted
            // times, so only rows that still overlap are returned.
            NormalisiereZeiten(r.Models);
            return r.Models
                .Where(z => z.Ende == null || z.Ende.Value > vonUtc)
                .ToList();
        }

        public async Task<TerminalTaetigkeitsZeit?> StarteTerminalTaetigkeitsZeitAsync(TerminalTaetigkeitsZeit zeit)
        {
            // A null activity is rejected before any other check.
            if (zeit == null)
                throw new ArgumentNullException(nameof(zeit));
            // A loaded firm, a positive employee id and a non-empty start request id are required;
            // otherwise ArgumentException is thrown with no call to the server.
            if (FirmaId <= 0 || zeit.MitarbeiterId <= 0 || zeit.StartRequestId == Guid.Empty)
                throw new ArgumentException("Die Terminal-Tätigkeit ist unvollständig.", nameof(zeit));

            // Strings are trimmed and missing ones sent as empty, the booking type is sent as its
            // integer value and optional ids as null. The server function creates the running row
            // and returns it.
            var antwort = await RpcZeilenAsync<TerminalTaetigkeitsZeit>(
                "mv_starte_terminal_taetigkeit",
                new Dictionary<string, object?>
                {
                    ["p_firma_id"] = FirmaId,
                    ["p_mitarbeiter_id"] = zeit.MitarbeiterId,
                    ["p_mitarbeiter_name"] = zeit.MitarbeiterName?.Trim() ?? "",
                    ["p_buchungsart"] = (int)zeit.Buchungsart,
                    ["p_vorgang_code"] = zeit.VorgangCode?.Trim() ?? "",
                    ["p_bezeichnung"] = zeit.Bezeichnung?.Trim() ?? "",
                    ["p_reparatur_id"] = zeit.ReparaturId ?? null,
                    ["p_sammel_session_id"] = zeit.SammelSessionId ?? null,
                    ["p_start_request_id"] = zeit.StartRequestId,
                    ["p_start_zeit"] = zeit.Start,
                    ["p_notiz"] = zeit.Notiz?.Trim() ?? ""
                });

            // Anything but exactly one returned row is treated as a failed or refused start and
            // raised as InvalidOperationException rather than returned as null.
            if (antwort == null || antwort.Count != 1)
                throw new InvalidOperationException("Die ungeplante Arbeit konnte nicht gestartet werden oder laeuft bereits.");

            // The returned row's times are normalized like every other read of this type.
            NormalisiereZeiten(antwort);
            return antwort[0];
        }

        public async Task<TerminalTaetigkeitsZeit?> StoppeTerminalTaetigkeitsZeitAsync(
            int mitarbeiterId, TerminalTaetigkeitsArt buchungsart, Guid stopRequestId, DateTime endeUtc)
        {
            // Unlike the start call, invalid input here returns null instead of throwing.
            if (FirmaId <= 0 || mitarbeiterId <= 0 || stopRequestId == Guid.Empty)
                return null;

            // The employee, booking type, stop request id and end time go to the server function,
            // which closes the running activity and returns it.
            var antwort = await RpcZeilenAsync<TerminalTaetigkeitsZeit>(
                "mv_stoppe_terminal_taetigkeit",
                new Dictionary<string, object?>
                {
                    ["p_firma_id"] = FirmaId,
                    ["p_mitarbeiter_id"] = mitarbeiterId,
                    ["p_buchungsart"] = (int)buchungsart,
                    ["p_stop_request_id"] = stopRequestId,
                    ["p_ende_zeit"] = endeUtc
                });

            // No row or more than one means nothing was stopped; null is returned.
            if (antwort == null || antwort.Count != 1)
                return null;

            NormalisiereZeiten(antwort);
            return antwort[0];
        }

        public async Task<Reparatur?> GetReparaturByBerichtTokenAsync(string qrToken)
        {
            if (string.IsNullOrWhiteSpace(qrToken))
                return null;

            // Exact token match within this firm; rows marked deleted are not excluded here.
            var result = await _db.Client.From<Reparatur>()
                .Where(x => x.BerichtQrToken == qrToken)
                .Where(x => x.Firma_Id == FirmaId)
                .Get();

            // The first matching repair is returned, or null when none matches.
            return result.Models.Count > 0 ? result.Models[0] : null;
        }
    }
}
