/*
 * Stores and reads bank reconciliations and their bank transactions in Supabase for the currently
 * selected firm. Each method awaits EnsureSessionValidAsync before its first query and narrows its
 * queries by the firm id taken from the shared DatabaseSupabase. New rows are also stamped with
 * the current user id. List reads page through the table in blocks of Seite rows ordered by id and
 * then sort the result in memory. A transaction is matched to a receipt either by reading the row,
 * changing it and writing it back, or by a single conditional update that only hits open rows.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Buchhaltung;
using Supabase.Postgrest.Constants;
using System.Collections.ObjectModel;
using System.Linq;

namespace BribeRio.Database
{
    /// <summary>
    /// Bankabstimmungen im Supabase-Backend. Jede Zugriff-Methode stellt vorab mit
    /// <see cref="DatabaseSupabase.EnsureSessionValidAsync"/> sicher, dass die Sitzung gueltig ist.
    /// </summary>
    public class BankabstimmungRepositorySupabase : IBankabstimmungRepository, BribeRio.SharedModels.Buchhaltung.IBankUmsatzAblage
    {
        /// <summary>
        /// Shared database access, which supplies the client, the session check and the current
        /// firm and user.
        /// </summary>
        private readonly DatabaseSupabase _db;

        /// <summary>Zeilen je Abruf.</summary>
        internal const int Seite = 1000;

        public BankabstimmungRepositorySupabase(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Falls back to 0 when no firm is loaded, so queries then match only rows whose firma id
        /// is 0.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;

        /// <summary>
        /// Guid.Empty when no user-firm link is loaded.
        /// </summary>
        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        public async Task<ObservableCollection<BankAbstimmungModel>> GetAbstimmungenAsync()
        {
            await _db.EnsureSessionValidAsync();
            // Newest import comes first.
            return new ObservableCollection<BankAbstimmungModel>((await _db.Client.From<BankAbstimmungModel>()
                .Where(x => x.FirmaId == FirmaId)
                .Order(x => x.ImportDatum, Ordering.Descending)
                .Get()).Models);
        }

        public async Task<BankAbstimmungModel> AddAbstimmungAsync(BankAbstimmungModel m)
        {
            await _db.EnsureSessionValidAsync();
            m.FirmaId = FirmaId;
            m.UserId = UserId;
            // Ein ungesetztes ImportDatum (0001-01-01) durch den aktuellen Zeitpunkt ersetzen.
            if (m.ImportDatum == default)
            {
                m.ImportDatum = DateTime.Now;
            }
            // First throws if the insert returns no row. Only the server-assigned id is copied
            // back, and the caller's own object is returned.
            var e = (await _db.Client.From<BankAbstimmungModel>().Insert(m)).Models.First();
            m.Id = e.Id;
            return m;
        }

        public async Task UpdateAbstimmungStatusAsync(int id, BankAbstimmungStatus status)
        {
            await _db.EnsureSessionValidAsync();
            // The lookup is scoped to the firm, so an unknown id or one from another firm changes
            // nothing and raises no error. Otherwise the whole row is written back with only the
            // status changed.
            var existing = (await _db.Client.From<BankAbstimmungModel>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId)
                .Get()).Models.FirstOrDefault();
            if (existing == null) return;
            existing.Status = status;
            await _db.Client.From<BankAbstimmungModel>().Where(x => x.Id == id).Update(existing);
        }

        public async Task DeleteAbstimmungAsync(int id)
        {
            await _db.EnsureSessionValidAsync();
            // The reconciliation's transactions are deleted before the reconciliation itself, and
            // both deletes are limited to the current firm.
            await _db.Client.From<BankTransaktionModel>()
                .Where(x => x.AbstimmungId == id && x.FirmaId == FirmaId).Delete();
            await _db.Client.From<BankAbstimmungModel>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId).Delete();
        }

        public async Task<ObservableCollection<BankTransaktionModel>> GetTransaktionenAsync(int abstimmungId)
        {
            await _db.EnsureSessionValidAsync();
            // Firm and id are read once into locals so every page query uses the same values.
            var firmaId = FirmaId;
            var abstimmung = abstimmungId;

            // Seitenweise holen, bis eine leere Seite kommt: der PostgREST-Deckel kann
            // weniger Zeilen liefern als angefordert.
            var alle = new List<BankTransaktionModel>();
            var start = 0;
            while (true)
            {
                // Ordering by id keeps row offsets stable between page requests.
                var r = await _db.Client.From<BankTransaktionModel>()
                    .Where(x => x.AbstimmungId == abstimmung && x.FirmaId == firmaId)
                    .Order(x => x.Id, Ordering.Ascending)
                    .Range(start, start + Seite - 1)
                    .Get();
                var n = r.Models.Count;
                if (n == 0)
                {
                    break;
                }

                alle.AddRange(r.Models);
                // Advancing by the rows actually received, not by Seite, skips nothing. If the
                // server caps a page at 500 rows, the next request starts at 500 instead of 1000.
                start += n;
            }

            // Rows are returned by booking date, with the id breaking ties.
            return new ObservableCollection<BankTransaktionModel>(
                alle.OrderBy(t => t.Datum).ThenBy(t => t.Id));
        }

        public async Task<IReadOnlyList<BankTransaktionModel>> GetTransaktionenImZeitraumAsync(DateTime von, DateTime bis)
        {
            // Only the day part counts. A bis earlier than von yields an empty list without any
            // server call.
            var vonTag = von.Date;
            var bisTag = bis.Date;
            if (bisTag < vonTag)
            {
                return Array.Empty<BankTransaktionModel>();
            }

            await _db.EnsureSessionValidAsync();
            var firmaId = FirmaId;

            // Etwas ueber den abgefragten Zeitraum hinaus holen; der genaue Zeitraum
            // wird nach dem Abruf gefiltert.
            var vonText = ServerTag(vonTag > DateTime.MinValue.Date ? vonTag.AddDays(-1) : vonTag);
            // The guards keep AddDays from overflowing at DateTime.MinValue and MaxValue. Example:
            // for days D to E the server is asked for datum >= D-1 and datum < E+2, and the filter
            // below trims the result back to D through E inclusive.
            var bisText = ServerTag(bisTag < DateTime.MaxValue.Date.AddDays(-2) ? bisTag.AddDays(2) : DateTime.MaxValue.Date);

            // Selbes Seitenweise wie in GetTransaktionenAsync.
            var alle = new List<BankTransaktionModel>();
            var start = 0;
            while (true)
            {
                var r = await _db.Client.From<BankTransaktionModel>()
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("datum", Operator.GreaterThanOrEqual, vonText)
                    .Filter("datum", Operator.LessThan, bisText)
                    .Order(x => x.Id, Ordering.Ascending)
                    .Range(start, start + Seite - 1)
                    .Get();
                var n = r.Models.Count;
                if (n == 0)
                {
                    break;
                }

                alle.AddRange(r.Models);
                start += n;
            }

            // Erst nach dem Abruf auf den genauen Zeitraum filtern.
            return alle.Where(t => t.Datum.Date >= vonTag && t.Datum.Date <= bisTag)
                .OrderBy(t => t.Datum).ThenBy(t => t.Id)
                .ToList();
        }

        /// <summary>
        /// Invariant culture gives yyyy-MM-dd text whatever the machine's culture.
        /// </summary>
        private static string ServerTag(DateTime tag)
            => tag.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns null when the id does not exist or belongs to another firm.
        /// </summary>
        public async Task<BankTransaktionModel?> GetTransaktionAsync(int transaktionId)
        {
            await _db.EnsureSessionValidAsync();
            var firmaId = FirmaId;
            var id = transaktionId;
            return (await _db.Client.From<BankTransaktionModel>()
                .Where(x => x.Id == id && x.FirmaId == firmaId)
                .Get()).Models.FirstOrDefault();
        }

        public async Task<IReadOnlyList<int>> GetTransaktionIdsMitBelegAsync(int belegId)
        {
            await _db.EnsureSessionValidAsync();
            var firmaId = FirmaId;
            // The receipt id is sent as invariant-culture text for the column filter.
            var beleg = belegId.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Nur die noetigen Spalten holen, seitenweise, damit der PostgREST-Deckel
            // nicht kappt.
            var ids = new List<int>();
            var start = 0;
            while (true)
            {
                // Only these four columns are requested, so the other properties of the returned
                // models are not loaded.
                var r = await _db.Client.From<BankTransaktionModel>()
                    .Select("id, abgeglichen_mit_beleg_id, abgeglichen, firma_id")
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("abgeglichen_mit_beleg_id", Operator.Equals, beleg)
                    .Filter("abgeglichen", Operator.Equals, "true")
                    .Order(x => x.Id, Ordering.Ascending)
                    .Range(start, start + Seite - 1)
                    .Get();
                var n = r.Models.Count;
                if (n == 0)
                {
                    break;
                }

                // The server filters are checked again in memory, so a row adds its id only if it
                // is matched to exactly this receipt.
                ids.AddRange(r.Models
                    .Where(t => t.Abgeglichen && t.AbgeglichenMitBelegId == belegId)
                    .Select(t => t.Id));
                // Advancing by n also counts rows the in-memory check dropped, because offsets
                // refer to server rows.
                start += n;
            }

            return ids;
        }

        public async Task AddTransaktionenBatchAsync(List<BankTransaktionModel> items)
        {
            await _db.EnsureSessionValidAsync();
            // Firm and user are written onto the caller's own objects before the insert.
            foreach (var i in items) { i.FirmaId = FirmaId; i.UserId = UserId; }
            var r = await _db.Client.From<BankTransaktionModel>().Insert(items);
            // Postgrest liefert die Zeilen in der Reihenfolge der eingesendeten
            // Objekte zurueck (bei einem Collection-Insert).
            for (int i = 0; i < r.Models.Count && i < items.Count; i++)
                items[i].Id = r.Models[i].Id;
        }

        public async Task AbgleichenAsync(int transaktionId, int belegId)
        {
            await _db.EnsureSessionValidAsync();
            // An unknown id or one from another firm does nothing. A transaction already matched
            // to a receipt is overwritten with the new receipt.
            var existing = (await _db.Client.From<BankTransaktionModel>()
                .Where(x => x.Id == transaktionId && x.FirmaId == FirmaId)
                .Get()).Models.FirstOrDefault();
            if (existing == null) return;
            existing.AbgeglichenMitBelegId = belegId;
            existing.Abgeglichen = true;
            await _db.Client.From<BankTransaktionModel>().Where(x => x.Id == transaktionId).Update(existing);
        }

        public async Task<bool> AbgleichenWennOffenAsync(int transaktionId, int belegId)
        {
            await _db.EnsureSessionValidAsync();
            var firmaId = FirmaId;
            var id = transaktionId;
            int? beleg = belegId;
            // A single conditional update changes the row only if its abgeglichen is false or null
            // and leaves an already matched row alone. Of two concurrent callers, only one gets
            // true.
            var r = await _db.Client.From<BankTransaktionModel>()
                .Where(x => x.Id == id && x.FirmaId == firmaId)
                .Not("abgeglichen", Operator.Is, "true")
                .Set(x => x.AbgeglichenMitBelegId, beleg)
                .Set(x => x.Abgeglichen, true)
                .Update();
            // True only when the update reports a changed row. False also covers an unknown id or
            // another firm's id.
            return r.Models.Count > 0;
        }

        public async Task<bool> AbgleichenOhneBelegWennOffenAsync(int transaktionId)
        {
            await _db.EnsureSessionValidAsync();
            var firmaId = FirmaId;
            var id = transaktionId;
            // Same conditional update as AbgleichenWennOffenAsync, but the transaction is marked
            // settled with no receipt link.
            int? beleg = null;
            var r = await _db.Client.From<BankTransaktionModel>()
                .Where(x => x.Id == id && x.FirmaId == firmaId)
                .Not("abgeglichen", Operator.Is, "true")
                .Set(x => x.AbgeglichenMitBelegId, beleg)
                .Set(x => x.Abgeglichen, true)
                .Update();
            return r.Models.Count > 0;
        }

        public async Task LoescheAbgleichAsync(int transaktionId)
        {
            await _db.EnsureSessionValidAsync();
            var existing = (await _db.Client.From<BankTransaktionModel>()
                .Where(x => x.Id == transaktionId && x.FirmaId == FirmaId)
                .Get()).Models.FirstOrDefault();
            if (existing == null) return;
            // Removing the receipt link and resetting the flag makes the transaction count as open
            // again.
            existing.AbgeglichenMitBelegId = null;
            existing.Abgeglichen = false;
            await _db.Client.From<BankTransaktionModel>().Where(x => x.Id == transaktionId).Update(existing);
        }

        public async Task ErledigenOhneBelegAsync(int transaktionId)
        {
            await _db.EnsureSessionValidAsync();
            var firmaId = FirmaId;
            var id = transaktionId;
            var existing = (await _db.Client.From<BankTransaktionModel>()
                .Where(x => x.Id == id && x.FirmaId == firmaId)
                .Get()).Models.FirstOrDefault();
            // Unlike AbgleichenOhneBelegWennOffenAsync, this also overwrites a transaction already
            // matched to a receipt and drops that link.
            if (existing == null) return;
            existing.AbgeglichenMitBelegId = null;
            existing.Abgeglichen = true;
            await _db.Client.From<BankTransaktionModel>()
                .Where(x => x.Id == id && x.FirmaId == firmaId)
                .Update(existing);
        }
    }
}
