/*
 * Implements the AutomaNet repository on the Supabase Postgrest client and scopes every query and
 * write to the current company id from the database object. Configuration and per-product sync
 * states are saved by first reading the existing row, then inserting a new row or updating the
 * found one with its id copied over. The two Merke methods set a product's sync state to pending,
 * pending deletion or deleted. GetFaelligeAsync later selects the open rows whose next attempt is
 * empty or already reached. Sync log entries are appended, read newest first and pruned by age,
 * and most public methods call EnsureSessionValidAsync before using the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels.Integrationen.AutomaNet;
using Supabase.Postgrest;
using Supabase.Postgrest.Interfaces;

namespace BribeRio.Database.SupabaseRepository
{
    /// <summary>
    /// AutomaNet-Integration gegen Supabase/Postgres.
    ///
    /// Die mandantenbezogenen Tabellen werden relational abgebildet — ALLE Queries filtern
    /// zusaetzlich explizit auf firma_id.
    ///
    /// Zeiten in UTC, null bei `naechster_versuch_utc` bedeutet sofort faellig.
    /// </summary>
    public sealed class SupabaseAutomaNetRepository : IAutomaNetRepository
    {
        /// <summary>
        /// Supplies the client, the session refresh and the current company and user, and is shared
        /// by every method.
        /// </summary>
        private readonly DatabaseSupabase _db;

        public SupabaseAutomaNetRepository(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Falls back to 0 when no company is loaded, so queries then filter on firma_id 0 instead
        /// of failing; GetFaelligeAsync uses GetFirmaIdOrThrow instead.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;

        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        // ---------------------------------------------------------------
        // Konfiguration
        // ---------------------------------------------------------------

        public async Task<AutomaNetKonfiguration?> GetKonfigurationAsync()
        {
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            var q = await _db.Client
                .From<AutomaNetKonfiguration>()
                .Where(x => x.FirmaId == firmaId)
                .Get();
            // Returns null when the company has no configuration row, and only the first row is
            // used if several match.
            return q.Models.FirstOrDefault();
        }

        public async Task<AutomaNetKonfiguration> SpeichereKonfigurationAsync(AutomaNetKonfiguration k)
        {
            if (k == null) throw new ArgumentNullException(nameof(k));
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            // Company, timestamp and editor are overwritten on the caller's object, replacing
            // whatever the caller had set there.
            k.FirmaId = firmaId;
            k.GeaendertAmUtc = DateTime.UtcNow;
            k.GeaendertVon = UserId.ToString();

            // Read-then-write: no row means insert, otherwise the company's row is updated with
            // the existing id copied in.
            var vorhanden = await GetKonfigurationAsync();
            if (vorhanden == null)
            {
                var res = await _db.Client.From<AutomaNetKonfiguration>().Insert(k);
                // Falls back to the passed object when the server returns no representation.
                return res.Models.FirstOrDefault() ?? k;
            }

            k.Id = vorhanden.Id;
            var upd = await _db.Client
                .From<AutomaNetKonfiguration>()
                .Where(x => x.FirmaId == firmaId)
                .Update(k);
            return upd.Models.FirstOrDefault() ?? k;
        }

        // ---------------------------------------------------------------
        // Produkt-Sync-Staende
        // ---------------------------------------------------------------

        public async Task<AutomaNetProduktSync?> GetSyncStandAsync(int produktId)
        {
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            var q = await _db.Client
                .From<AutomaNetProduktSync>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.ProduktId == produktId)
                .Get();
            return q.Models.FirstOrDefault();
        }

        public async Task<IReadOnlyList<AutomaNetProduktSync>> GetSyncStaendeAsync(
            IEnumerable<int> produktIds)
        {
            // Null input becomes an empty list and duplicates are dropped, so an empty request
            // returns before any session check or query.
            var ids = produktIds?.Distinct().ToList() ?? new List<int>();
            if (ids.Count == 0) return Array.Empty<AutomaNetProduktSync>();

            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            var ergebnis = new List<AutomaNetProduktSync>(ids.Count);

            // Filter.In nach Chunks holen (PostgREST-URL-Limit).
            const int groesse = 200;
            // Example: 450 distinct ids give three requests with 200, 200 and 50 ids, and the
            // results are appended in request order.
            for (int i = 0; i < ids.Count; i += groesse)
            {
                // Boxed to object because the In filter takes a list of objects.
                var chunk = ids.Skip(i).Take(groesse).Select(x => (object)x).ToList();
                var res = await _db.Client
                    .From<AutomaNetProduktSync>()
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("produkt_id", Constants.Operator.In, chunk)
                    .Get();
                ergebnis.AddRange(res.Models);
            }
            return ergebnis;
        }
        public async Task<IReadOnlyList<AutomaNetProduktSync>> GetAlleSyncStaendeAsync()
        {
            await _db.EnsureSessionValidAsync();
            // Each page fetches up to 1000 rows (Range 0 to 999) with an id greater than the last
            // id passed in, and s.Id tells the loader which key to continue from.
            int firmaId = FirmaId;
            // Stabile id-Ordnung + Keyset statt eines ungeordneten, gekappten Get() (Limit 1000).
            return await ExportSeitenLader.LadeAlleAsync<AutomaNetProduktSync>(
                async letzteId => (await _db.Client
                    .From<AutomaNetProduktSync>()
                    .Filter("firma_id", Constants.Operator.Equals, firmaId)
                    .Filter("id", Constants.Operator.GreaterThan, letzteId)
                    .Order("id", Constants.Ordering.Ascending)
                    .Range(0, 999)
                    .Get()).Models,
                s => s.Id);
        }


        public async Task<AutomaNetProduktSync> SpeichereSyncStandAsync(AutomaNetProduktSync s)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            // Company and time are set before the lookup, and the product id is captured so that
            // the lookup and the update filter use the same value.
            s.FirmaId = firmaId;
            s.GeaendertAmUtc = DateTime.UtcNow;
            int produktId = s.ProduktId;

            // Same read-then-insert-or-update pattern as the configuration, keyed by company and
            // product id.
            var vorhanden = await GetSyncStandAsync(produktId);
            if (vorhanden == null)
            {
                var res = await _db.Client.From<AutomaNetProduktSync>().Insert(s);
                return res.Models.FirstOrDefault() ?? s;
            }

            s.Id = vorhanden.Id;
            var upd = await _db.Client
                .From<AutomaNetProduktSync>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.ProduktId == produktId)
                .Update(s);
            return upd.Models.FirstOrDefault() ?? s;

        }
        // Gezielte Abfrage faelliger Synchronisationen, auf Datenbankseite begrenzt und geordnet.
        // Faellig: offener Status und naechster_versuch_utc leer oder erreicht.

        public async Task<IReadOnlyList<AutomaNetProduktSync>> GetFaelligeAsync(DateTime jetztUtc, int limit)
        {
            // Throws when no company is set instead of querying firma_id 0 as the other methods
            // do.
            int firmaId = _db.GetFirmaIdOrThrow();
            // Local times are converted to UTC, while Utc and Unspecified values are taken as UTC,
            // so an Unspecified 10:00 is compared as 10:00 UTC.
            DateTime jetzt = jetztUtc.Kind == DateTimeKind.Local ? jetztUtc.ToUniversalTime() : DateTime.SpecifyKind(jetztUtc, DateTimeKind.Utc);
            await _db.EnsureSessionValidAsync();
            // A limit of zero or below means 50, and the result is kept between 1 and 1000; for
            // example, 5000 becomes 1000.
            int anzahl = Math.Clamp(limit <= 0 ? 50 : limit, 1, 1000);

            // Status must be one of the three open states, and the Or group admits rows with no
            // next attempt or one at or before the time, formatted as a round-trip string.
            var q = _db.Client
                .From<AutomaNetProduktSync>()
                .Where(x => x.FirmaId == firmaId)
                .Filter("status", Constants.Operator.In, new List<object> { (int)AutomaNetSyncStatus.Ausstehend, (int)AutomaNetSyncStatus.Fehlgeschlagen, (int)AutomaNetSyncStatus.LoeschenAusstehend })
                .Or(new List<IPostgrestQueryFilter>
                {
                    new QueryFilter("naechster_versuch_utc", Constants.Operator.Is, "null"),
                    new QueryFilter(
                        "naechster_versuch_utc",
                        Constants.Operator.LessThanOrEqual,
                        jetzt.ToString("o", System.Globalization.CultureInfo.InvariantCulture))
                });

            // Oldest changes come first, so the rows that have waited longest are handed out
            // before newer ones.
            var ergebnis = await q.Order(x => x.GeaendertAmUtc, Constants.Ordering.Ascending).Limit(anzahl).Get();
            // Each row is checked again in memory with IstFaellig against the same time, so only
            // rows that pass both checks are returned.
            return ergebnis.Models.Where(m => IstFaellig(m.NaechsterVersuchUtc, jetzt)).Take(anzahl).ToList();
        }

        /// <summary>
        /// Treats a missing time as due. An Unspecified time is read as UTC and a Local one is
        /// converted, because DateTime comparison ignores Kind. Example: a next attempt of 09:00
        /// Unspecified and a current time of 09:00 Utc give true, since equality counts as due.
        /// </summary>
        public static bool IstFaellig(DateTime? naechsterVersuch, DateTime jetztUtc)
        {
            if (naechsterVersuch == null) return true;
            DateTime ft = naechsterVersuch.Value.Kind switch
            {
                DateTimeKind.Unspecified => DateTime.SpecifyKind(naechsterVersuch.Value, DateTimeKind.Utc),
                DateTimeKind.Local => naechsterVersuch.Value.ToUniversalTime(),
                _ => naechsterVersuch.Value
            };
            DateTime jetzt = jetztUtc.Kind == DateTimeKind.Local ? jetztUtc.ToUniversalTime() : jetztUtc;
            return ft <= jetzt;
        }

        public async Task MerkeAenderungVorAsync(int produktId, string artikelNr, string mpn)
        {
            await _db.EnsureSessionValidAsync();
            var vorhanden = await GetSyncStandAsync(produktId);
            if (vorhanden != null && vorhanden.Status == AutomaNetSyncStatus.LoeschenAusstehend)
                return; // zur Loeschung vorgemerkt: nicht wieder als Aenderung einreihen.

            // A new row gets only the product id here, and SpeichereSyncStandAsync fills in
            // company and timestamp. Resetting the attempts and clearing the next attempt makes
            // the row due at once.
            var s = vorhanden ?? new AutomaNetProduktSync { ProduktId = produktId };
            s.Status = AutomaNetSyncStatus.Ausstehend;
            s.Versuche = 0;
            s.NaechsterVersuchUtc = null;
            s.ArtikelNr = artikelNr ?? "";
            s.Mpn = mpn ?? "";
            try
            {
                await SpeichereSyncStandAsync(s);
            }
            catch (Exception) when (vorhanden == null)
            {
                // Insert-Race: anderer Prozess hat gerade angelegt → nochmal als Update versuchen.
                var neu = await GetSyncStandAsync(produktId);
                // The catch filter only applies when an insert was attempted. If the row still
                // cannot be found, the original exception is rethrown, and a row already marked
                // for deletion is left alone.
                if (neu == null) throw;
                if (neu.Status == AutomaNetSyncStatus.LoeschenAusstehend) return;
                neu.Status = AutomaNetSyncStatus.Ausstehend;
                neu.Versuche = 0;
                neu.NaechsterVersuchUtc = null;
                neu.ArtikelNr = artikelNr ?? "";
                neu.Mpn = mpn ?? "";
                await SpeichereSyncStandAsync(neu);
            }
        }

        public async Task MerkeLoeschungVorAsync(int produktId)
        {
            await _db.EnsureSessionValidAsync();
            var vorhanden = await GetSyncStandAsync(produktId);
            if (vorhanden == null)
                return; // kein Sync-Stand bekannt, hier nichts aus AutomaNet zu raeumen.

            // Without an offer id the row is marked deleted at once. With one it becomes pending
            // deletion, one of the states GetFaelligeAsync selects.
            vorhanden.Status = string.IsNullOrWhiteSpace(vorhanden.OfferId)
                ? AutomaNetSyncStatus.Geloescht
                : AutomaNetSyncStatus.LoeschenAusstehend;
            vorhanden.Versuche = 0;
            vorhanden.NaechsterVersuchUtc = null;
            await SpeichereSyncStandAsync(vorhanden);
        }

        public async Task<int> ZaehleOffeneAsync()
        {
            // Counts in memory after loading every sync state of the company through the paged
            // loader.
            var alle = await GetAlleSyncStaendeAsync();
            return alle.Count(x => x.IstOffen);
        }

        // ---------------------------------------------------------------
        // Protokoll
        // ---------------------------------------------------------------

        public async Task ProtokolliereAsync(AutomaNetSyncLogEintrag e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            await _db.EnsureSessionValidAsync();
            e.FirmaId = FirmaId;
            // A default timestamp is replaced with the current UTC time, and an attempt number of
            // zero or below becomes 1.
            if (e.ZeitpunktUtc == default) e.ZeitpunktUtc = DateTime.UtcNow;
            if (e.Versuch <= 0) e.Versuch = 1;
            await _db.Client.From<AutomaNetSyncLogEintrag>().Insert(e);
        }

        public async Task<IReadOnlyList<AutomaNetSyncLogEintrag>> GetProtokollAsync(
            int limit,
            int? produktId = null)
        {
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            // Zero or negative means 200, clamped to the range 1 to 5000; for example, a limit of
            // -1 gives 200.
            int hole = Math.Clamp(limit <= 0 ? 200 : limit, 1, 5000);

            var q = _db.Client
                .From<AutomaNetSyncLogEintrag>()
                .Where(x => x.FirmaId == firmaId);
            if (produktId.HasValue)
            {
                // Copied into a plain int so the filter expression compares against a non-nullable
                // value.
                int pid = produktId.Value;
                q = q.Where(x => x.ProduktId == pid);
            }

            // Newest entries come first, and at most the clamped number of rows is returned.
            var res = await q.Order(x => x.ZeitpunktUtc, Constants.Ordering.Descending).Limit(hole).Get();
            return res.Models;
        }

        public async Task<int> BeschneideProtokollAsync(int behalteTage)
        {
            // Fewer than one day returns 0 without touching the table.
            if (behalteTage < 1) return 0;
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            // Example: 30 keeps the entries of the last 30 days and targets every entry older than
            // the current time minus 30 days.
            var grenze = DateTime.UtcNow.AddDays(-behalteTage);

            // Erst zaehlen (Rueckgabewert), dann loeschen.
            var vorhanden = await _db.Client
                .From<AutomaNetSyncLogEintrag>()
                .Where(x => x.FirmaId == firmaId)
                .Filter("zeitpunkt_utc", Constants.Operator.LessThan, grenze.ToString("o"))
                .Get();

            // The returned count comes from this read, and the delete below uses the same company
            // and cutoff filter.
            int anzahl = vorhanden.Models.Count;
            if (anzahl == 0) return 0;

            await _db.Client
                .From<AutomaNetSyncLogEintrag>()
                .Where(x => x.FirmaId == firmaId)
                .Filter("zeitpunkt_utc", Constants.Operator.LessThan, grenze.ToString("o"))
                .Delete();
            return anzahl;
        }
    }
}
