/*
 * Reads and writes suppliers and their related records through the Supabase Postgrest client:
 * contacts, bank details, product links, documents, ratings, positions, procurement profiles,
 * procurement categories, and supplier categories with their assignments. Each method that queries
 * first awaits `_db.EnsureSessionValidAsync()`. Most queries are scoped to the current company by
 * `FirmaId`, and inserts stamp that id onto the record before sending it. A few methods take an
 * explicit `firmaId` that overrides the current company when it is positive. Duplicate detection,
 * position visibility and the procurement search load a company's rows and then filter, rank or
 * merge them in memory.
 */
using BribeRio.SharedModels;
using Supabase.Postgrest;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database
{
    /// <summary>
    /// Holds no state of its own beyond the shared database object, so the current company is read
    /// fresh on every call.
    /// </summary>
    public class LieferantenRepositorySupabase : ILieferantenRepository
    {
        /// <summary>
        /// Shared connection object: supplies the Postgrest `Client`, the session check and the
        /// current company model that all scoping depends on.
        /// </summary>
        private readonly DatabaseSupabase _db;
        /// <summary>
        /// Re-evaluated on each access. While `FirmenModel` is null it yields 0, so filters compare
        /// against company 0 and inserts are stamped with 0.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;

        public LieferantenRepositorySupabase(DatabaseSupabase db)
        {
            // Rejects a null database object at construction, so every method can dereference
            // `_db` without checks.
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Returns all suppliers of the current company sorted by name, fetched in a single request
        /// without paging.
        /// </summary>
        public async Task<System.Collections.ObjectModel.ObservableCollection<Lieferant>> GetLieferantenAsync()
        {
            await _db.EnsureSessionValidAsync();
            var response = await _db.Client
                .From<Lieferant>()
                .Where(x => x.FirmaId == FirmaId)
                .Order(x => x.Name, Ordering.Ascending)
                .Get();

            // Copies the returned models into a new `ObservableCollection`.
            return new System.Collections.ObjectModel.ObservableCollection<Lieferant>(response.Models);
        }

        /// <summary>
        /// Collects every non-blank name-like field of all the company's suppliers, for example as
        /// suggestion text.
        /// </summary>
        public async Task<List<string>> GetLieferantenNamenAsync()
        {
            await _db.EnsureSessionValidAsync();
            // Captured once so that every page request in the loader uses the same company, even
            // if the current company changes mid-load.
            int firmaId = FirmaId;
            // The callback fetches the next block after a given Id: Ids greater than `letzteId`,
            // ascending, with `Range(0, 999)` giving up to 1000 rows. The key selector gives the
            // loader the Id to continue from. Only the five columns needed below are selected.
            var alleLieferant = await ExportSeitenLader.LadeAlleAsync<Lieferant>(async letzteId =>
                (await _db.Client
                    .From<Lieferant>()
                    .Select("Id,Name,Firmaname,FirmanameZusatz,Ansprechpartner")
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.Id > letzteId)
                    .Order(x => x.Id, Ordering.Ascending)
                    .Range(0, 999)
                    .Get()).Models,
                l => l.Id ?? 0);
            // Flattens four fields per supplier and drops blank ones, without removing duplicates.
            // Example: Name "X", Firmaname "X GmbH", empty Zusatz and Ansprechpartner "Y" give
            // three entries.
            return alleLieferant.SelectMany(l => new[] { l.Name, l.Firmaname, l.FirmanameZusatz, l.Ansprechpartner })
                                .Where(s => !string.IsNullOrWhiteSpace(s))
                                .ToList();
        }

        /// <summary>
        /// Requires both the id and the current company to match. An id belonging to another
        /// company therefore yields null despite the non-nullable return type.
        /// </summary>
        public async Task<Lieferant> GetLieferantByIdAsync(int id)
        {
            await _db.EnsureSessionValidAsync();
            var response = await _db.Client
                .From<Lieferant>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId)
                .Limit(1)
                .Get();

            return response.Models.FirstOrDefault();
        }

        public async Task<Lieferant> AddLieferantAsync(Lieferant lieferant)
        {
            await _db.EnsureSessionValidAsync();
            // Overwrites any caller-supplied company and both timestamps (local time) before
            // inserting. The returned object is the row the server sent back, not the argument.
            lieferant.FirmaId = FirmaId;
            lieferant.ErstelltAm = DateTime.Now;
            lieferant.GeaendertAm = DateTime.Now;

            var response = await _db.Client
                .From<Lieferant>()
                .Insert(lieferant);

            return response.Model!;
        }

        public async Task<Lieferant> UpdateLieferantAsync(Lieferant lieferant)
        {
            await _db.EnsureSessionValidAsync();
            // Only the change timestamp is refreshed; `ErstelltAm` is sent as the caller holds it.
            lieferant.GeaendertAm = DateTime.Now;

            var response = await _db.Client
                .From<Lieferant>()
                .Where(x => x.Id == lieferant.Id && x.FirmaId == FirmaId)
                .Update(lieferant);

            // Falls back to the passed object when the server returns no model.
            return response.Model ?? lieferant;
        }

        public async Task DeleteLieferantAsync(int id)
        {
            await _db.EnsureSessionValidAsync();
            // Scoped by company as well, so an id from another company deletes nothing.
            await _db.Client
                .From<Lieferant>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId)
                .Delete();
        }

        public async Task<int> GetLieferantenCountAsync()
        {
            await _db.EnsureSessionValidAsync();
            // Counts on the server with an exact count instead of loading rows.
            return await _db.Client
                .From<Lieferant>()
                .Where(x => x.FirmaId == FirmaId)
                .Count(CountType.Exact);
        }

        /// <summary>
        /// Returns one page of the company's suppliers, optionally narrowed by a text search and an
        /// active flag.
        /// </summary>
        public async Task<List<Lieferant>> GetPagedLieferantenAsync(int page, int pageSize, string? search = null, bool? isAktiv = null)
        {
            await _db.EnsureSessionValidAsync();

            // Non-positive inputs are normalised: page to 1 and page size to 50.
            if (page <= 0) page = 1;
            if (pageSize <= 0) pageSize = 50;

            // Converts to the inclusive row range that `Range` expects. Example: page 3, size 50
            // gives von 100 and bis 149.
            int von = (page - 1) * pageSize;
            int bis = von + pageSize - 1;

            var query = _db.Client
                .From<Lieferant>()
                .Where(x => x.FirmaId == FirmaId);

            // A blank search adds no filter. Otherwise a supplier matches if any of six columns
            // contains the text, case-insensitively via ILIKE with surrounding `%`.
            if (!string.IsNullOrWhiteSpace(search))
            {
                // The OR group is combined with the company filter by AND, so the search never
                // widens beyond the company.
                query = query.Or(new List<IPostgrestQueryFilter>
                {
                    new QueryFilter("Name", Constants.Operator.ILike, $"%{search}%"),
                    new QueryFilter("Firmaname", Constants.Operator.ILike, $"%{search}%"),
                    new QueryFilter("Email", Constants.Operator.ILike, $"%{search}%"),
                    new QueryFilter("Ort", Constants.Operator.ILike, $"%{search}%"),
                    new QueryFilter("LieferantenNr", Constants.Operator.ILike, $"%{search}%"),
                    new QueryFilter("KreditorNr", Constants.Operator.ILike, $"%{search}%")
                });
            }

            // A null `isAktiv` returns active and inactive suppliers alike.
            if (isAktiv.HasValue)
            {
                query = query.Filter("IsAktiv", Constants.Operator.Equals, isAktiv.Value);
            }

            // Ordering and range are applied after all filters, so paging counts only matching
            // rows.
            var response = await query
                .Order(x => x.Name, Ordering.Ascending)
                .Range(von, bis)
                .Get();

            return response.Models;
        }

        /// <summary>
        /// Quick search over five columns (unlike the paged search, `KreditorNr` is not included),
        /// capped at `limit` rows and ordered by name.
        /// </summary>
        public async Task<List<Lieferant>> SearchLieferantenAsync(string suchbegriff, int limit = 50)
        {
            await _db.EnsureSessionValidAsync();
            // A blank term returns an empty list without querying, though only after the session
            // check.
            if (string.IsNullOrWhiteSpace(suchbegriff))
                return new List<Lieferant>();

            var response = await _db.Client
                .From<Lieferant>()
                .Where(x => x.FirmaId == FirmaId)
                .Or(new List<IPostgrestQueryFilter>
                {
                    new QueryFilter("Name", Constants.Operator.ILike, $"%{suchbegriff}%"),
                    new QueryFilter("Firmaname", Constants.Operator.ILike, $"%{suchbegriff}%"),
                    new QueryFilter("Email", Constants.Operator.ILike, $"%{suchbegriff}%"),
                    new QueryFilter("Ort", Constants.Operator.ILike, $"%{suchbegriff}%"),
                    new QueryFilter("LieferantenNr", Constants.Operator.ILike, $"%{suchbegriff}%"),
                })
                .Order(x => x.Name, Ordering.Ascending)
                .Limit(limit)
                .Get();

            return response.Models;
        }

        public async Task<Lieferant?> GetByLieferantenNrAsync(string lieferantenNr)
        {
            // Blank input returns null before the session check or any request.
            if (string.IsNullOrWhiteSpace(lieferantenNr)) return null;
            await _db.EnsureSessionValidAsync();

            var response = await _db.Client
                .From<Lieferant>()
                .Where(x => x.FirmaId == FirmaId)
                .Filter("LieferantenNr", Constants.Operator.Equals, lieferantenNr)
                .Limit(1)
                .Get();

            return response.Models.FirstOrDefault();
        }

        /// <summary>
        /// Proposes the next supplier number in the form "LF" plus at least five digits, based on
        /// the highest existing number.
        /// </summary>
        public async Task<string> GenerateLieferantenNrAsync()
        {
            await _db.EnsureSessionValidAsync();

            int firmaId = FirmaId;
            // Pages through every supplier of the company whose number matches the pattern "LF%",
            // using the same Id-keyed paging as the name lookup.
            var alleNummern = await ExportSeitenLader.LadeAlleAsync<Lieferant>(async letzteId =>
                (await _db.Client
                    .From<Lieferant>()
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("LieferantenNr", Constants.Operator.Like, "LF%")
                    .Where(x => x.Id > letzteId)
                    .Order(x => x.Id, Ordering.Ascending)
                    .Range(0, 999)
                    .Get()).Models,
                l => l.Id ?? 0);

            // Strips the two-letter prefix and keeps only numbers whose remainder parses as an
            // int, so "LFX1" is ignored. With no usable number the maximum is 0.
            int maxNr = alleNummern
                .Select(x => x.LieferantenNr)
                .Where(nr => nr?.Length > 2 && int.TryParse(nr.Substring(2), out _))
                .Select(nr => int.Parse(nr!.Substring(2)))
                .DefaultIfEmpty(0)
                .Max();

            // D5 pads to at least five digits. A maximum of 41 gives "LF00042", while 100000 grows
            // to "LF100000".
            return $"LF{(maxNr + 1):D5}";
        }

        public async Task<List<LieferantKontakt>> GetKontakteAsync(int lieferantId)
        {
            await _db.EnsureSessionValidAsync();

            // Contacts of one supplier in the current company, ordered by surname.
            var response = await _db.Client
                .From<LieferantKontakt>()
                .Where(x => x.FirmaId == FirmaId && x.LieferantId == lieferantId)
                .Order(x => x.Nachname, Ordering.Ascending)
                .Get();

            return response.Models;
        }

        public async Task<LieferantKontakt> AddKontaktAsync(LieferantKontakt kontakt)
        {
            await _db.EnsureSessionValidAsync();
            // Stamps the current company onto the contact before inserting; no timestamps are set
            // here.
            kontakt.FirmaId = FirmaId;

            var response = await _db.Client
                .From<LieferantKontakt>()
                .Insert(kontakt);

            return response.Model!;
        }

        public async Task<LieferantKontakt> UpdateKontaktAsync(LieferantKontakt kontakt)
        {
            await _db.EnsureSessionValidAsync();

            var response = await _db.Client
                .From<LieferantKontakt>()
                .Where(x => x.Id == kontakt.Id && x.FirmaId == FirmaId)
                .Update(kontakt);

            return response.Model!;
        }

        public async Task DeleteKontaktAsync(int id)
        {
            await _db.EnsureSessionValidAsync();
            // Removes a single contact, scoped to the current company.
            await _db.Client
                .From<LieferantKontakt>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId)
                .Delete();
        }

        public async Task<List<LieferantBankverbindung>> GetBankverbindungenAsync(int lieferantId)
        {
            await _db.EnsureSessionValidAsync();

            // Bank details of one supplier, returned in whatever order the server gives, since no
            // ordering is requested.
            var response = await _db.Client
                .From<LieferantBankverbindung>()
                .Where(x => x.FirmaId == FirmaId && x.LieferantId == lieferantId)
                .Get();

            return response.Models;
        }

        public async Task<LieferantBankverbindung> AddBankverbindungAsync(LieferantBankverbindung item)
        {
            await _db.EnsureSessionValidAsync();
            // Stamps the current company onto the bank record before inserting.
            item.FirmaId = FirmaId;

            var response = await _db.Client
                .From<LieferantBankverbindung>()
                .Insert(item);

            return response.Model!;
        }

        public async Task<LieferantBankverbindung> UpdateBankverbindungAsync(LieferantBankverbindung item)
        {
            await _db.EnsureSessionValidAsync();

            var response = await _db.Client
                .From<LieferantBankverbindung>()
                .Where(x => x.Id == item.Id && x.FirmaId == FirmaId)
                .Update(item);

            return response.Model!;
        }

        public async Task DeleteBankverbindungAsync(int id)
        {
            await _db.EnsureSessionValidAsync();
            // Deletes one bank record of the current company by id.
            await _db.Client
                .From<LieferantBankverbindung>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Product links of one supplier; ordering the flag descending lists standard-supplier
        /// links (true) before the others.
        /// </summary>
        public async Task<List<LieferantProdukt>> GetProdukteByLieferantAsync(int lieferantId)
        {
            await _db.EnsureSessionValidAsync();

            var response = await _db.Client
                .From<LieferantProdukt>()
                .Where(x => x.FirmaId == FirmaId && x.LieferantId == lieferantId)
                .Order(x => x.IstStandardLieferant, Ordering.Descending)
                .Get();

            return response.Models;
        }

        /// <summary>
        /// Inverse lookup: every supplier link for one product, with standard suppliers first.
        /// </summary>
        public async Task<List<LieferantProdukt>> GetLieferantenByProduktAsync(int produktId)
        {
            await _db.EnsureSessionValidAsync();

            var response = await _db.Client
                .From<LieferantProdukt>()
                .Where(x => x.FirmaId == FirmaId && x.ProduktId == produktId)
                .Order(x => x.IstStandardLieferant, Ordering.Descending)
                .Get();

            return response.Models;
        }

        public async Task<LieferantProdukt> AddLieferantProduktAsync(LieferantProdukt item)
        {
            await _db.EnsureSessionValidAsync();
            // Stamps the current company onto the product link before inserting.
            item.FirmaId = FirmaId;

            var response = await _db.Client
                .From<LieferantProdukt>()
                .Insert(item);

            return response.Model!;
        }

        public async Task<LieferantProdukt> UpdateLieferantProduktAsync(LieferantProdukt item)
        {
            await _db.EnsureSessionValidAsync();

            var response = await _db.Client
                .From<LieferantProdukt>()
                .Where(x => x.Id == item.Id && x.FirmaId == FirmaId)
                .Update(item);

            return response.Model!;
        }

        public async Task DeleteLieferantProduktAsync(int id)
        {
            await _db.EnsureSessionValidAsync();
            // Deletes one product link of the current company by id.
            await _db.Client
                .From<LieferantProdukt>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Returns the link marked as standard supplier for a product, or null. If several are
        /// marked, which one is returned is not determined, because no ordering is set.
        /// </summary>
        public async Task<LieferantProdukt?> GetStandardLieferantForProduktAsync(int produktId)
        {
            await _db.EnsureSessionValidAsync();

            var response = await _db.Client
                .From<LieferantProdukt>()
                .Where(x => x.FirmaId == FirmaId)
                .Where(x => x.ProduktId == produktId)
                .Where(x => x.IstStandardLieferant == true)
                .Limit(1)
                .Get();

            return response.Models.FirstOrDefault();
        }

        public async Task<List<LieferantenDokument>> GetDokumenteAsync(int lieferantId)
        {
            await _db.EnsureSessionValidAsync();

            // Documents of one supplier, most recently uploaded first.
            var response = await _db.Client
                .From<LieferantenDokument>()
                .Where(x => x.FirmaId == FirmaId && x.LieferantId == lieferantId)
                .Order(x => x.HochgeladenAm, Ordering.Descending)
                .Get();

            return response.Models;
        }

        public async Task<LieferantenDokument> AddDokumentAsync(LieferantenDokument item)
        {
            await _db.EnsureSessionValidAsync();
            // Stamps the company and the upload time; the caller's values for both are replaced.
            item.FirmaId = FirmaId;
            item.HochgeladenAm = DateTime.Now;

            var response = await _db.Client
                .From<LieferantenDokument>()
                .Insert(item);

            return response.Model!;
        }

        public async Task DeleteDokumentAsync(int id)
        {
            await _db.EnsureSessionValidAsync();
            // Deletes one document record of the current company by id.
            await _db.Client
                .From<LieferantenDokument>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Returns the supplier's general rating, the one with no order attached (`BestellungId` IS
        /// NULL), as opposed to per-order ratings.
        /// </summary>
        public async Task<LieferantenBewertung?> GetBewertungAsync(int lieferantId)
        {
            await _db.EnsureSessionValidAsync();

            var response = await _db.Client
                .From<LieferantenBewertung>()
                .Where(x => x.FirmaId == FirmaId && x.LieferantId == lieferantId)
                .Filter("BestellungId", Constants.Operator.Is, "null")
                .Limit(1)
                .Get();

            return response.Models.FirstOrDefault();
        }

        public async Task<List<LieferantenBewertung>> GetBewertungenAsync(int lieferantId)
        {
            await _db.EnsureSessionValidAsync();

            // All ratings of the supplier, newest rating date first; ties are broken by descending
            // Id, so the later-created row comes first.
            var response = await _db.Client
                .From<LieferantenBewertung>()
                .Where(x => x.FirmaId == FirmaId && x.LieferantId == lieferantId)
                .Order("LetzteBewertungAm", Ordering.Descending)
                .Order("Id", Ordering.Descending)
                .Get();

            return response.Models;
        }

        public async Task<LieferantenBewertung?> GetBewertungFuerBestellungAsync(int lieferantId, int bestellungId)
        {
            // Non-positive order ids return null without a request.
            if (bestellungId <= 0)
                return null;
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;

            // Looks up the rating that ties this supplier to one order, within the captured
            // company.
            var response = await _db.Client
                .From<LieferantenBewertung>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.LieferantId == lieferantId)
                .Where(x => x.BestellungId == bestellungId)
                .Limit(1)
                .Get();

            return response.Models.FirstOrDefault();
        }

        public async Task DeleteBewertungAsync(int id)
        {
            await _db.EnsureSessionValidAsync();
            // Deletes one rating of the current company by id.
            await _db.Client
                .From<LieferantenBewertung>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Inserts or updates a rating, deciding by `Id` after a duplicate check for order-bound
        /// ratings.
        /// </summary>
        public async Task<LieferantenBewertung> SaveBewertungAsync(LieferantenBewertung item)
        {
            await _db.EnsureSessionValidAsync();
            // The rating date is refreshed on every save, whether insert or update.
            item.LetzteBewertungAm = DateTime.Now;

            // A new rating tied to an order first looks for an existing rating for the same
            // supplier and order and adopts its Id. A second save therefore updates instead of
            // creating a duplicate. New general ratings without an order skip this and are always
            // inserted.
            if (item.Id == 0 && item.LieferantId > 0 && item.BestellungId is int bestellungId && bestellungId > 0)
            {
                var vorhanden = await GetBewertungFuerBestellungAsync(item.LieferantId, bestellungId);
                if (vorhanden is { Id: > 0 })
                    item.Id = vorhanden.Id;
            }

            if (item.Id == 0)
            {
                // The company is stamped only on insert. On update the caller's `FirmaId` is sent,
                // while the filter still restricts the row to the current company.
                item.FirmaId = FirmaId;
                var response = await _db.Client
                    .From<LieferantenBewertung>()
                    .Insert(item);
                return response.Model!;
            }
            else
            {
                var response = await _db.Client
                    .From<LieferantenBewertung>()
                    .Where(x => x.Id == item.Id && x.FirmaId == FirmaId)
                    .Update(item);
                return response.Model!;
            }
        }

        // ── C1: Lieferant-Deduplizierung ──────────────────────────────

        public async Task<Lieferant?> FindByVatOrEmailAsync(string? vat, string? email, int firmaId)
        {
            // With neither criterion given there is nothing to match, so it returns before any
            // request.
            if (string.IsNullOrWhiteSpace(vat) && string.IsNullOrWhiteSpace(email))
                return null;

            await _db.EnsureSessionValidAsync();
            // A positive `firmaId` argument takes precedence; otherwise the current company is
            // used.
            int fid = firmaId > 0 ? firmaId : FirmaId;

            // Loads every supplier of the company and matches in memory.
            var response = await _db.Client
                .From<Lieferant>()
                .Where(x => x.FirmaId == fid)
                .Get();

            // Scans in server order and returns the first supplier matching either rule. Within
            // one supplier the VAT check comes first, but an earlier supplier matching by e-mail
            // wins over a later one matching by VAT.
            foreach (var l in response.Models)
            {
                // The VAT value is compared exactly (case and whitespace count) against both
                // `UStId` and `SteuerNr`.
                if (!string.IsNullOrWhiteSpace(vat) &&
                    (l.UStId == vat || l.SteuerNr == vat))
                    return l;
                // E-mail comparison ignores case using ordinal rules.
                if (!string.IsNullOrWhiteSpace(email) &&
                    string.Equals(l.Email, email, StringComparison.OrdinalIgnoreCase))
                    return l;
            }

            return null;
        }

        /// <summary>
        /// Finds a supplier whose company name (or name when `Firmaname` is null) contains the
        /// given text, preferring an exact match.
        /// </summary>
        public async Task<Lieferant?> FindByCompanyNameAsync(string companyName, int firmaId)
        {
            if (string.IsNullOrWhiteSpace(companyName))
                return null;

            await _db.EnsureSessionValidAsync();
            int fid = firmaId > 0 ? firmaId : FirmaId;

            var response = await _db.Client
                .From<Lieferant>()
                .Where(x => x.FirmaId == fid)
                .Get();

            // Only the search text is trimmed; candidate names are lower-cased but not trimmed, so
            // "Acme " is a contains match for "acme", not an exact one.
            var needle = companyName.Trim().ToLowerInvariant();
            // Ranks exact matches 0, containing matches 1 and the rest 2. `OrderBy` is stable, so
            // equal ranks keep server order. Example: needle "acme" with "Acme Trading" (1) and
            // "ACME" (0) returns "ACME".
            foreach (var l in response.Models.OrderBy(l =>
            {
                // A non-null `Firmaname` is used even when empty, in which case `Name` is not
                // consulted.
                var n = (l.Firmaname ?? l.Name ?? "").ToLowerInvariant();
                if (n == needle) return 0;
                if (n.Contains(needle)) return 1;
                return 2;
            }))
            {
                // Rank 2 entries never contain the needle, so the loop effectively returns the
                // best-ranked match or falls through to null.
                var candidate = (l.Firmaname ?? l.Name ?? "").ToLowerInvariant();
                if (candidate.Contains(needle))
                    return l;
            }

            return null;
        }

        /// <summary>
        /// Positions of the company, limited to shared ones and those owned by the given user.
        /// </summary>
        public async Task<List<LieferantPosition>> GetLieferantPositionenAsync(int firmaId, Guid userId)
        {
            await _db.EnsureSessionValidAsync();
            int fid = firmaId > 0 ? firmaId : FirmaId;

            var response = await _db.Client
                .From<LieferantPosition>()
                .Where(x => x.FirmaId == fid)
                .Order(x => x.LieferantName, Ordering.Ascending)
                .Get();

            // The visibility rule is applied in memory after loading every position of the
            // company.
            return response.Models.Where(x => x.IsShared || x.UserId == userId).ToList();
        }

        public async Task<LieferantPosition> AddLieferantPositionAsync(LieferantPosition position)
        {
            await _db.EnsureSessionValidAsync();
            // Overwrites the company and both timestamps before inserting the position.
            position.FirmaId = FirmaId;
            position.ErstelltAm = DateTime.Now;
            position.GeaendertAm = DateTime.Now;

            var response = await _db.Client
                .From<LieferantPosition>()
                .Insert(position);

            return response.Model!;
        }

        public async Task<LieferantPosition> UpdateLieferantPositionAsync(LieferantPosition position)
        {
            await _db.EnsureSessionValidAsync();
            // Refreshes the change time and updates by id within the current company.
            position.GeaendertAm = DateTime.Now;

            var response = await _db.Client
                .From<LieferantPosition>()
                .Where(x => x.Id == position.Id && x.FirmaId == FirmaId)
                .Update(position);

            return response.Model!;
        }

        public async Task DeleteLieferantPositionAsync(int id)
        {
            await _db.EnsureSessionValidAsync();
            // Deletes one position of the current company by id.
            await _db.Client
                .From<LieferantPosition>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId)
                .Delete();
        }

        // ── Beschaffungsprofil ────────────────────────────────────────

        public async Task<LieferantBeschaffungsprofil?> GetBeschaffungsprofilAsync(int lieferantId)
        {
            await _db.EnsureSessionValidAsync();

            var response = await _db.Client
                .From<LieferantBeschaffungsprofil>()
                .Where(x => x.FirmaId == FirmaId && x.LieferantId == lieferantId)
                .Limit(1)
                .Get();

            return response.Models.FirstOrDefault();
        }

        /// <summary>
        /// Inserts when `Id` is 0, otherwise updates by id within the current company; the change
        /// time is set in both cases.
        /// </summary>
        public async Task<LieferantBeschaffungsprofil> SaveBeschaffungsprofilAsync(LieferantBeschaffungsprofil profil)
        {
            await _db.EnsureSessionValidAsync();
            profil.GeaendertAm = DateTime.Now;

            if (profil.Id == 0)
            {
                // Company and creation time are set only on insert, so an update keeps the
                // caller's values for them.
                profil.FirmaId = FirmaId;
                profil.ErstelltAm = DateTime.Now;
                var response = await _db.Client
                    .From<LieferantBeschaffungsprofil>()
                    .Insert(profil);
                return response.Model!;
            }
            else
            {
                var response = await _db.Client
                    .From<LieferantBeschaffungsprofil>()
                    .Where(x => x.Id == profil.Id && x.FirmaId == FirmaId)
                    .Update(profil);
                return response.Model!;
            }
        }

        public async Task<List<LieferantBeschaffungsKategorie>> GetBeschaffungsKategorienAsync(int lieferantId)
        {
            await _db.EnsureSessionValidAsync();

            // Procurement categories of one supplier, highest weight first.
            var response = await _db.Client
                .From<LieferantBeschaffungsKategorie>()
                .Where(x => x.FirmaId == FirmaId && x.LieferantId == lieferantId)
                .Order(x => x.Gewichtung, Ordering.Descending)
                .Get();

            return response.Models;
        }

        public async Task<List<LieferantBeschaffungsKategorie>> GetAllBeschaffungsKategorienAsync()
        {
            await _db.EnsureSessionValidAsync();

            // Every procurement category of the current company, unordered.
            var response = await _db.Client
                .From<LieferantBeschaffungsKategorie>()
                .Where(x => x.FirmaId == FirmaId)
                .Get();

            return response.Models;
        }

        public async Task<LieferantBeschaffungsKategorie> AddBeschaffungsKategorieAsync(LieferantBeschaffungsKategorie kategorie)
        {
            await _db.EnsureSessionValidAsync();
            // Stamps the company and creation time before inserting the category.
            kategorie.FirmaId = FirmaId;
            kategorie.ErstelltAm = DateTime.Now;

            var response = await _db.Client
                .From<LieferantBeschaffungsKategorie>()
                .Insert(kategorie);

            return response.Model!;
        }

        public async Task<LieferantBeschaffungsKategorie> UpdateBeschaffungsKategorieAsync(LieferantBeschaffungsKategorie kategorie)
        {
            await _db.EnsureSessionValidAsync();

            var response = await _db.Client
                .From<LieferantBeschaffungsKategorie>()
                .Where(x => x.Id == kategorie.Id && x.FirmaId == FirmaId)
                .Update(kategorie);

            return response.Model!;
        }

        public async Task DeleteBeschaffungsKategorieAsync(int id)
        {
            await _db.EnsureSessionValidAsync();
            // Deletes one procurement category of the current company by id.
            await _db.Client
                .From<LieferantBeschaffungsKategorie>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Removes every procurement category belonging to one profile in the current company.
        /// </summary>
        public async Task DeleteBeschaffungsKategorienByProfilAsync(int profilId)
        {
            await _db.EnsureSessionValidAsync();
            await _db.Client
                .From<LieferantBeschaffungsKategorie>()
                .Where(x => x.ProfilId == profilId && x.FirmaId == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Ranks suppliers by how well their procurement data matches a term. It combines profile
        /// purchasing notes and procurement categories, then resolves supplier names.
        /// </summary>
        public async Task<List<LieferantSuchergebnis>> SucheLieferantenNachBeschaffungAsync(string suchbegriff, int firmaId, int limit = 20)
        {
            // Blank terms return an empty list before any request.
            if (string.IsNullOrWhiteSpace(suchbegriff))
                return new List<LieferantSuchergebnis>();

            await _db.EnsureSessionValidAsync();
            // A positive `firmaId` argument overrides the current company for all three queries
            // below.
            int fid = firmaId > 0 ? firmaId : FirmaId;
            var needle = suchbegriff.Trim().ToLowerInvariant();

            // 1. Einkaufshinweise der Profile durchsuchen
            var profilResp = await _db.Client
                .From<LieferantBeschaffungsprofil>()
                .Where(x => x.FirmaId == fid)
                .Get();

            // Every profile whose purchasing note contains the term contributes a fixed positive
            // score of 100.
            var hinweisTreffer = profilResp.Models
                .Where(p => !string.IsNullOrWhiteSpace(p.Einkaufshinweis) &&
                            p.Einkaufshinweis.ToLowerInvariant().Contains(needle))
                .Select(p => new { LieferantId = p.LieferantId, Score = 100.0, Info = "Einkaufshinweis", Negativ = false })
                .ToList();

            // 2. Beschaffungskategorien durchsuchen
            var katResp = await _db.Client
                .From<LieferantBeschaffungsKategorie>()
                .Where(x => x.FirmaId == fid)
                .Get();

            // A category matches on keyword, main or sub category. Its weight becomes the score,
            // and `IstNegativ` marks it as counting against the supplier.
            var katTreffer = katResp.Models
                .Where(k => k.Keyword.ToLowerInvariant().Contains(needle) ||
                            (k.Hauptkategorie ?? "").ToLowerInvariant().Contains(needle) ||
                            (k.Unterkategorie ?? "").ToLowerInvariant().Contains(needle))
                .Select(k => new { LieferantId = k.LieferantId, Score = (double)k.Gewichtung, Info = k.HerkunftAnzeige, Negativ = k.IstNegativ })
                .ToList();

            // 3. Ergebnisse zusammenführen
            var allTreffer = hinweisTreffer.Concat(katTreffer).ToList();

            // Per supplier, negative weights are subtracted from positive ones, and the top
            // `limit` suppliers are kept by that net value. Example: note (100) plus keyword
            // weight 30, minus a negative keyword of 50, gives 80.
            var gruppiert = allTreffer
                .GroupBy(t => t.LieferantId)
                .Select(g => new
                {
                    LieferantId = g.Key,
                    PositivScore = g.Where(t => !t.Negativ).Sum(t => t.Score),
                    NegativScore = g.Where(t => t.Negativ).Sum(t => t.Score),
                    HatNegativ = g.Any(t => t.Negativ),
                    Quellen = string.Join(", ", g.Select(t => t.Info).Distinct())
                })
                .OrderByDescending(x => x.PositivScore - x.NegativScore)
                .Take(limit)
                .ToList();

            // 4. Lieferantennamen auflösen
            var alleLieferanten = await _db.Client
                .From<Lieferant>()
                .Where(x => x.FirmaId == fid)
                .Get();

            // A supplier with a null Id is keyed as 0.
            var nameMap = alleLieferanten.Models.ToDictionary(l => l.Id ?? 0, l => (l.Name ?? "", l.Firmaname ?? ""));

            return gruppiert.Select(t =>
            {
                // When a supplier id has no match, `namen` stays the default tuple, so both names
                // end up null.
                nameMap.TryGetValue(t.LieferantId, out var namen);
                return new LieferantSuchergebnis
                {
                    LieferantId = t.LieferantId,
                    LieferantName = namen.Item1,
                    Firmaname = namen.Item2,
                    RelevanzScore = Math.Max(0, t.PositivScore - t.NegativScore),
                    HatNegativTreffer = t.HatNegativ,
                    TrefferInfo = t.Quellen
                };
            }).ToList();
        }

        public async Task<List<LieferantenKategorie>> GetAllLieferantenKategorienAsync()
        {
            await _db.EnsureSessionValidAsync();

            // Supplier categories of the current company in their configured sort order.
            var response = await _db.Client
                .From<LieferantenKategorie>()
                .Where(x => x.FirmaId == FirmaId)
                .Order(x => x.SortOrder, Ordering.Ascending)
                .Get();

            return response.Models;
        }

        public async Task<LieferantenKategorie> AddLieferantenKategorieAsync(LieferantenKategorie kategorie)
        {
            await _db.EnsureSessionValidAsync();
            // Stamps the company and both timestamps before inserting the category.
            kategorie.FirmaId = FirmaId;
            kategorie.ErstelltAm = DateTime.Now;
            kategorie.GeaendertAm = DateTime.Now;

            var response = await _db.Client
                .From<LieferantenKategorie>()
                .Insert(kategorie);

            return response.Model!;
        }

        public async Task<LieferantenKategorie> UpdateLieferantenKategorieAsync(LieferantenKategorie kategorie)
        {
            await _db.EnsureSessionValidAsync();
            // Refreshes the change time before sending the update.
            kategorie.GeaendertAm = DateTime.Now;

            var response = await _db.Client
                .From<LieferantenKategorie>()
                .Update(kategorie);

            return response.Model!;
        }

        /// <summary>
        /// Assignments pointing at the category are removed first, so no assignment is left
        /// referring to a category that no longer exists.
        /// </summary>
        public async Task DeleteLieferantenKategorieAsync(int id)
        {
            await _db.EnsureSessionValidAsync();
            await _db.Client
                .From<LieferantKategorieZuordnung>()
                .Where(x => x.KategorieId == id && x.FirmaId == FirmaId)
                .Delete();
            await _db.Client
                .From<LieferantenKategorie>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId)
                .Delete();
        }

        public async Task<List<LieferantKategorieZuordnung>> GetKategorieZuordnungenAsync(int lieferantId)
        {
            await _db.EnsureSessionValidAsync();

            // Assignments of one supplier, enriched below with their category's name and colour.
            var response = await _db.Client
                .From<LieferantKategorieZuordnung>()
                .Where(x => x.FirmaId == FirmaId && x.LieferantId == lieferantId)
                .Get();

            // A second request loads all categories of the company to build an id lookup.
            var alleKategorien = await GetAllLieferantenKategorienAsync();
            var katMap = alleKategorien.ToDictionary(k => k.Id, k => (k.Name, k.Farbe));

            foreach (var z in response.Models)
            {
                // Assignments whose category is not found keep their name and colour fields unset.
                if (katMap.TryGetValue(z.KategorieId, out var info))
                {
                    z.KategorieName = info.Name;
                    z.KategorieFarbe = info.Farbe;
                }
            }

            return response.Models;
        }

        public async Task<List<LieferantKategorieZuordnung>> GetAllKategorieZuordnungenAsync()
        {
            await _db.EnsureSessionValidAsync();

            // Same enrichment as above, applied to every assignment of the company.
            var response = await _db.Client
                .From<LieferantKategorieZuordnung>()
                .Where(x => x.FirmaId == FirmaId)
                .Get();

            var alleKategorien = await GetAllLieferantenKategorienAsync();
            var katMap = alleKategorien.ToDictionary(k => k.Id, k => (k.Name, k.Farbe));

            foreach (var z in response.Models)
            {
                if (katMap.TryGetValue(z.KategorieId, out var info))
                {
                    z.KategorieName = info.Name;
                    z.KategorieFarbe = info.Farbe;
                }
            }

            return response.Models;
        }

        public async Task<LieferantKategorieZuordnung> AddKategorieZuordnungAsync(LieferantKategorieZuordnung zuordnung)
        {
            await _db.EnsureSessionValidAsync();
            // Stamps the company and assignment time before inserting the assignment.
            zuordnung.FirmaId = FirmaId;
            zuordnung.ZugeordnetAm = DateTime.Now;

            var response = await _db.Client
                .From<LieferantKategorieZuordnung>()
                .Insert(zuordnung);

            return response.Model!;
        }

        public async Task DeleteKategorieZuordnungAsync(int id)
        {
            await _db.EnsureSessionValidAsync();
            // Deletes one assignment of the current company by id.
            await _db.Client
                .From<LieferantKategorieZuordnung>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId)
                .Delete();
        }
    }
}
