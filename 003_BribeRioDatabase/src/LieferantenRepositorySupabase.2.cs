/*
 * Reads and writes suppliers and their related records (contacts, bank details, product links,
 * documents, ratings, positions, procurement profiles and keywords, categories and their
 * assignments) through the Supabase Postgrest client. Each method awaits EnsureSessionValidAsync
 * on the injected DatabaseSupabase, except where a guard on blank or non-positive input returns
 * first. It then reads the current company id once and builds a query whose filters include that
 * id. Inserts stamp the company id and timestamps onto the passed entity before sending it. Some
 * lookups load all rows of a company and filter, rank or join them in memory instead of on the
 * server.
 */
using System.Collections.ObjectModel;
using BribeRio.SharedModels;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database;

/// <summary>
/// Supabase-Implementation des Lieferanten-Repositories.
/// Multi-Tenant-Filter: FirmaId-Scoping.
/// </summary>
public class LieferantenRepositorySupabase : ILieferantenRepository
{
    /// <summary>
    /// Shared source of the Postgrest client, the session check and the current company model;
    /// every query in this class goes through it.
    /// </summary>
    private readonly DatabaseSupabase _db;

    /// <summary>
    /// Evaluates to 0 when no company model is loaded, so queries then filter on FirmaId == 0 and
    /// inserts are stamped with 0.
    /// </summary>
    private int FirmaId => _db.FirmenModel?.Id ?? 0;

    /// <summary>
    /// A null database throws ArgumentNullException at once, so later members can use _db without a
    /// null check.
    /// </summary>
    public LieferantenRepositorySupabase(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Returns all suppliers of the current company, sorted by name ascending, wrapped in an
    /// ObservableCollection.
    /// </summary>
    public async Task<ObservableCollection<Lieferant>> GetLieferantenAsync()
    {
        await _db.EnsureSessionValidAsync();
        // The id is copied into a local so the Where expression compares against a plain captured
        // value fixed at this moment, not a property read through _db.
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<Lieferant>()
            .Where(x => x.FirmaId == firmaId)
            .Order(x => x.Name, Ordering.Ascending)
            .Get();
        return new ObservableCollection<Lieferant>(response.Models);
    }

    /// <summary>
    /// Filtering on both id and company means an id belonging to another company yields null, just
    /// like an unknown id.
    /// </summary>
    public async Task<Lieferant?> GetLieferantByIdAsync(int id)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<Lieferant>()
            .Where(x => x.Id == id && x.FirmaId == firmaId)
            .Limit(1)
            .Get();
        return response.Models.FirstOrDefault();
    }

    /// <summary>
    /// FirmaId and both timestamps are overwritten here, so any values the caller set on them are
    /// discarded; DateTime.Now is local time.
    /// </summary>
    public async Task<Lieferant?> AddLieferantAsync(Lieferant lieferant)
    {
        await _db.EnsureSessionValidAsync();
        lieferant.FirmaId = FirmaId;
        lieferant.ErstelltAm = DateTime.Now;
        lieferant.GeaendertAm = DateTime.Now;

        var response = await _db.Client
            .From<Lieferant>()
            .Insert(lieferant);
        // The model returned by the insert response is handed back, which is where server-side
        // values such as a generated Id appear.
        return response.Model;
    }

    /// <summary>
    /// Only GeaendertAm is stamped; FirmaId on the entity is sent as the caller left it, while the
    /// Where restricts the update to rows of the current company.
    /// </summary>
    public async Task<Lieferant?> UpdateLieferantAsync(Lieferant lieferant)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        lieferant.GeaendertAm = DateTime.Now;

        var response = await _db.Client
            .From<Lieferant>()
            .Where(x => x.Id == lieferant.Id && x.FirmaId == firmaId)
            .Update(lieferant);
        // When the response carries no model, the passed object with its new GeaendertAm is
        // returned instead of null.
        return response.Model ?? lieferant;
    }

    /// <summary>
    /// Deleting an id that does not exist or belongs to another company removes nothing and raises
    /// no error here.
    /// </summary>
    public async Task DeleteLieferantAsync(int id)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        await _db.Client
            .From<Lieferant>()
            .Where(x => x.Id == id && x.FirmaId == firmaId)
            .Delete();
    }

    /// <summary>
    /// CountType.Exact asks the server for an exact row count of the company's suppliers rather
    /// than an estimate.
    /// </summary>
    public async Task<int> GetLieferantenCountAsync()
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var result = await _db.Client
            .From<Lieferant>()
            .Where(x => x.FirmaId == firmaId)
            .Count(CountType.Exact);
        return result;
    }

    /// <summary>
    /// Returns one page of the company's suppliers by name, optionally narrowed by a text search
    /// and an active flag.
    /// </summary>
    public async Task<List<Lieferant>> GetPagedLieferantenAsync(int page, int pageSize, string? search = null, bool? isAktiv = null)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        // Non-positive input is replaced by defaults: page 0 becomes 1, pageSize 0 or less becomes
        // 50.
        if (page <= 0) page = 1;
        if (pageSize <= 0) pageSize = 50;

        // Range takes inclusive bounds; for page 3 and pageSize 20 this gives offset 40 and end
        // 59, i.e. rows 40 to 59.
        var offset = (page - 1) * pageSize;
        var end = offset + pageSize - 1;

        var query = _db.Client
            .From<Lieferant>()
            .Where(x => x.FirmaId == firmaId);

        // The six ILike filters are joined by Or, so a row matches when any column contains the
        // text, case-insensitively; the company filter still applies to the whole query.
        if (!string.IsNullOrWhiteSpace(search))
        {
            query = query.Or(new List<Supabase.Postgrest.Interfaces.IPostgrestQueryFilter>
            {
                new Supabase.Postgrest.QueryFilter("Name", Operator.ILike, $"%{search}%"),
                new Supabase.Postgrest.QueryFilter("Firmaname", Operator.ILike, $"%{search}%"),
                new Supabase.Postgrest.QueryFilter("Email", Operator.ILike, $"%{search}%"),
                new Supabase.Postgrest.QueryFilter("Ort", Operator.ILike, $"%{search}%"),
                new Supabase.Postgrest.QueryFilter("LieferantenNr", Operator.ILike, $"%{search}%"),
                new Supabase.Postgrest.QueryFilter("KreditorNr", Operator.ILike, $"%{search}%")
            });
        }

        // Without a value the active flag is not filtered at all, so active and inactive suppliers
        // both come back.
        if (isAktiv.HasValue)
        {
            query = query.Filter("IsAktiv", Operator.Equals, isAktiv.Value);
        }

        var response = await query
            .Order(x => x.Name, Ordering.Ascending)
            .Range(offset, end)
            .Get();

        return response.Models;
    }

    /// <summary>
    /// Free-text lookup used without paging; it matches five columns, unlike the paged search,
    /// which also matches KreditorNr.
    /// </summary>
    public async Task<List<Lieferant>> SearchLieferantenAsync(string suchbegriff, int limit = 50)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        // A blank search term returns an empty list without querying, though the session check
        // above has already run.
        if (string.IsNullOrWhiteSpace(suchbegriff))
            return new List<Lieferant>();

        var response = await _db.Client
            .From<Lieferant>()
            .Where(x => x.FirmaId == firmaId)
            .Or(new List<Supabase.Postgrest.Interfaces.IPostgrestQueryFilter>
            {
                new Supabase.Postgrest.QueryFilter("Name", Operator.ILike, $"%{suchbegriff}%"),
                new Supabase.Postgrest.QueryFilter("Firmaname", Operator.ILike, $"%{suchbegriff}%"),
                new Supabase.Postgrest.QueryFilter("Email", Operator.ILike, $"%{suchbegriff}%"),
                new Supabase.Postgrest.QueryFilter("Ort", Operator.ILike, $"%{suchbegriff}%"),
                new Supabase.Postgrest.QueryFilter("LieferantenNr", Operator.ILike, $"%{suchbegriff}%")
            })
            .Order(x => x.Name, Ordering.Ascending)
            .Limit(limit)
            .Get();
        return response.Models;
    }

    /// <summary>
    /// Exact match on the supplier number within the company; a blank number returns null before
    /// any session check or query.
    /// </summary>
    public async Task<Lieferant?> GetByLieferantenNrAsync(string lieferantenNr)
    {
        if (string.IsNullOrWhiteSpace(lieferantenNr))
            return null;

        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<Lieferant>()
            .Where(x => x.FirmaId == firmaId)
            .Filter("LieferantenNr", Operator.Equals, lieferantenNr)
            .Limit(1)
            .Get();
        return response.Models.FirstOrDefault();
    }

    /// <summary>
    /// Builds the next free supplier number of the form LF plus a five-digit counter from the
    /// highest existing LF number of the company.
    /// </summary>
    public async Task<string> GenerateLieferantenNrAsync()
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        // ExportSeitenLader.LadeAlleAsync receives a page callback and a key selector; the
        // callback fetches up to 1000 rows (Range 0 to 999) with Id greater than the key it is
        // given, ordered by Id, limited to numbers starting with LF.
        var alleNummern = await ExportSeitenLader.LadeAlleAsync<Lieferant>(async letzteId =>
            (await _db.Client
                .From<Lieferant>()
                .Where(x => x.FirmaId == firmaId)
                .Filter("LieferantenNr", Operator.Like, "LF%")
                .Where(x => x.Id > letzteId)
                .Order(x => x.Id, Ordering.Ascending)
                .Range(0, 999)
                .Get()).Models,
            l => l.Id ?? 0);

        // Only numbers whose text after the first two characters parses as int count; e.g. LF00007
        // and LF00012 give 12, and with no usable number DefaultIfEmpty yields 0.
        var maxNr = alleNummern
            .Select(x => x.LieferantenNr)
            .Where(nr => nr != null && nr.Length > 2 && int.TryParse(nr[2..], out _))
            .Select(nr => int.Parse(nr![2..]))
            .DefaultIfEmpty(0)
            .Max();

        // D5 pads to five digits, so 12 becomes LF00013; a counter above 99999 simply yields more
        // digits.
        return $"LF{(maxNr + 1):D5}";
    }

    /// <summary>
    /// Contacts of one supplier within the company, ordered by last name.
    /// </summary>
    public async Task<List<LieferantKontakt>> GetKontakteAsync(int lieferantId)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<LieferantKontakt>()
            .Where(x => x.FirmaId == firmaId && x.LieferantId == lieferantId)
            .Order(x => x.Nachname, Ordering.Ascending)
            .Get();
        return response.Models;
    }

    /// <summary>
    /// Only FirmaId is stamped; contacts get no timestamps here.
    /// </summary>
    public async Task<LieferantKontakt?> AddKontaktAsync(LieferantKontakt kontakt)
    {
        await _db.EnsureSessionValidAsync();
        kontakt.FirmaId = FirmaId;
        var response = await _db.Client.From<LieferantKontakt>().Insert(kontakt);
        return response.Model;
    }

    /// <summary>
    /// Unlike UpdateLieferantAsync, the result may be null when the response carries no model.
    /// </summary>
    public async Task<LieferantKontakt?> UpdateKontaktAsync(LieferantKontakt kontakt)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<LieferantKontakt>()
            .Where(x => x.Id == kontakt.Id && x.FirmaId == firmaId)
            .Update(kontakt);
        return response.Model;
    }

    public async Task DeleteKontaktAsync(int id)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        await _db.Client.From<LieferantKontakt>().Where(x => x.Id == id && x.FirmaId == firmaId).Delete();
    }

    /// <summary>
    /// Bank details of one supplier within the company, in no particular order since no Order is
    /// applied.
    /// </summary>
    public async Task<List<LieferantBankverbindung>> GetBankverbindungenAsync(int lieferantId)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<LieferantBankverbindung>()
            .Where(x => x.FirmaId == firmaId && x.LieferantId == lieferantId)
            .Get();
        return response.Models;
    }

    public async Task<LieferantBankverbindung?> AddBankverbindungAsync(LieferantBankverbindung item)
    {
        await _db.EnsureSessionValidAsync();
        item.FirmaId = FirmaId;
        var response = await _db.Client.From<LieferantBankverbindung>().Insert(item);
        return response.Model;
    }

    public async Task<LieferantBankverbindung?> UpdateBankverbindungAsync(LieferantBankverbindung item)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<LieferantBankverbindung>()
            .Where(x => x.Id == item.Id && x.FirmaId == firmaId)
            .Update(item);
        return response.Model;
    }

    public async Task DeleteBankverbindungAsync(int id)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        await _db.Client.From<LieferantBankverbindung>().Where(x => x.Id == id && x.FirmaId == firmaId).Delete();
    }

    /// <summary>
    /// Ordering IstStandardLieferant descending puts the standard supplier link first, since true
    /// sorts above false in descending order.
    /// </summary>
    public async Task<List<LieferantProdukt>> GetProdukteByLieferantAsync(int lieferantId)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<LieferantProdukt>()
            .Where(x => x.FirmaId == firmaId && x.LieferantId == lieferantId)
            .Order(x => x.IstStandardLieferant, Ordering.Descending)
            .Get();
        return response.Models;
    }

    /// <summary>
    /// Same ordering as the per-supplier lookup, here across all suppliers linked to one product.
    /// </summary>
    public async Task<List<LieferantProdukt>> GetLieferantenByProduktAsync(int produktId)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<LieferantProdukt>()
            .Where(x => x.FirmaId == firmaId && x.ProduktId == produktId)
            .Order(x => x.IstStandardLieferant, Ordering.Descending)
            .Get();
        return response.Models;
    }

    public async Task<LieferantProdukt?> AddLieferantProduktAsync(LieferantProdukt item)
    {
        await _db.EnsureSessionValidAsync();
        item.FirmaId = FirmaId;
        var response = await _db.Client.From<LieferantProdukt>().Insert(item);
        return response.Model;
    }

    public async Task<LieferantProdukt?> UpdateLieferantProduktAsync(LieferantProdukt item)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<LieferantProdukt>()
            .Where(x => x.Id == item.Id && x.FirmaId == firmaId)
            .Update(item);
        return response.Model;
    }

    public async Task DeleteLieferantProduktAsync(int id)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        await _db.Client.From<LieferantProdukt>().Where(x => x.Id == id && x.FirmaId == firmaId).Delete();
    }

    /// <summary>
    /// Returns one link marked as standard for the product; if several are marked, Limit(1) picks
    /// one without any defined order.
    /// </summary>
    public async Task<LieferantProdukt?> GetStandardLieferantForProduktAsync(int produktId)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<LieferantProdukt>()
            .Where(x => x.FirmaId == firmaId)
            .Where(x => x.ProduktId == produktId)
            .Where(x => x.IstStandardLieferant == true)
            .Limit(1)
            .Get();
        return response.Models.FirstOrDefault();
    }

    /// <summary>
    /// Documents of one supplier, newest upload first.
    /// </summary>
    public async Task<List<LieferantenDokument>> GetDokumenteAsync(int lieferantId)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<LieferantenDokument>()
            .Where(x => x.FirmaId == firmaId && x.LieferantId == lieferantId)
            .Order(x => x.HochgeladenAm, Ordering.Descending)
            .Get();
        return response.Models;
    }

    /// <summary>
    /// HochgeladenAm is always set here, overriding any value from the caller.
    /// </summary>
    public async Task<LieferantenDokument?> AddDokumentAsync(LieferantenDokument item)
    {
        await _db.EnsureSessionValidAsync();
        item.FirmaId = FirmaId;
        item.HochgeladenAm = DateTime.Now;
        var response = await _db.Client.From<LieferantenDokument>().Insert(item);
        return response.Model;
    }

    public async Task DeleteDokumentAsync(int id)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        await _db.Client.From<LieferantenDokument>().Where(x => x.Id == id && x.FirmaId == firmaId).Delete();
    }

    /// <summary>
    /// The Is null filter on BestellungId selects the general rating of a supplier, not one tied to
    /// an order.
    /// </summary>
    public async Task<LieferantenBewertung?> GetBewertungAsync(int lieferantId)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<LieferantenBewertung>()
            .Where(x => x.FirmaId == firmaId && x.LieferantId == lieferantId)
            .Filter("BestellungId", Operator.Is, "null")
            .Limit(1)
            .Get();
        return response.Models.FirstOrDefault();
    }

    /// <summary>
    /// Newest rating first, with Id descending as tiebreaker when two ratings share the same
    /// LetzteBewertungAm.
    /// </summary>
    public async Task<List<LieferantenBewertung>> GetBewertungenAsync(int lieferantId)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<LieferantenBewertung>()
            .Where(x => x.FirmaId == firmaId && x.LieferantId == lieferantId)
            .Order("LetzteBewertungAm", Ordering.Descending)
            .Order("Id", Ordering.Descending)
            .Get();
        return response.Models;
    }

    /// <summary>
    /// A non-positive order id returns null without a query, since no order-specific rating can
    /// match it.
    /// </summary>
    public async Task<LieferantenBewertung?> GetBewertungFuerBestellungAsync(int lieferantId, int bestellungId)
    {
        if (bestellungId <= 0)
            return null;

        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<LieferantenBewertung>()
            .Where(x => x.FirmaId == firmaId && x.LieferantId == lieferantId && x.BestellungId == bestellungId)
            .Limit(1)
            .Get();
        return response.Models.FirstOrDefault();
    }

    public async Task DeleteBewertungAsync(int id)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        await _db.Client.From<LieferantenBewertung>().Where(x => x.Id == id && x.FirmaId == firmaId).Delete();
    }

    /// <summary>
    /// Inserts or updates a rating, decided by Id, after first reusing an existing row for the same
    /// supplier and order.
    /// </summary>
    public async Task<LieferantenBewertung?> SaveBewertungAsync(LieferantenBewertung item)
    {
        await _db.EnsureSessionValidAsync();
        // The rating date is stamped on both the insert and the update path.
        item.LetzteBewertungAm = DateTime.Now;

        // Neue Bewertung: prüfen, ob für (LieferantId, BestellungId) bereits ein Datensatz existiert
        if (item.Id == 0 && item.LieferantId > 0 && item.BestellungId is > 0)
        {
            // Reusing the existing Id turns a second save for the same supplier and order into an
            // update; e.g. Id 0, LieferantId 5, BestellungId 9 with a stored row 42 updates row 42
            // instead of adding a duplicate.
            var existing = await GetBewertungFuerBestellungAsync(item.LieferantId, item.BestellungId.Value);
            if (existing != null && existing.Id > 0)
                item.Id = existing.Id;
        }

        // FirmaId is only set on insert; on update the Where keeps the change within the current
        // company.
        if (item.Id == 0)
        {
            item.FirmaId = FirmaId;
            var response = await _db.Client.From<LieferantenBewertung>().Insert(item);
            return response.Model;
        }
        else
        {
            var firmaId = FirmaId;
            var response = await _db.Client
                .From<LieferantenBewertung>()
                .Where(x => x.Id == item.Id && x.FirmaId == firmaId)
                .Update(item);
            return response.Model;
        }
    }

    /// <summary>
    /// Finds a supplier of the given company by tax number or email; both blank returns null
    /// without a query.
    /// </summary>
    public async Task<Lieferant?> FindByVatOrEmailAsync(string? vat, string? email, int firmaId)
    {
        if (string.IsNullOrWhiteSpace(vat) && string.IsNullOrWhiteSpace(email))
            return null;

        await _db.EnsureSessionValidAsync();
        // A positive firmaId argument wins; 0 or less falls back to the current company.
        var fid = firmaId > 0 ? firmaId : FirmaId;
        var response = await _db.Client
            .From<Lieferant>()
            .Where(x => x.FirmaId == fid)
            .Get();

        // Tax values compare exactly against UStId or SteuerNr, while email ignores case; the
        // first match in the returned order wins.
        return response.Models.FirstOrDefault(l =>
            (!string.IsNullOrWhiteSpace(vat) && (l.UStId == vat || l.SteuerNr == vat)) ||
            (!string.IsNullOrWhiteSpace(email) && string.Equals(l.Email, email, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Finds the best name match of a company's suppliers, comparing Firmaname, or Name when
    /// Firmaname is null.
    /// </summary>
    public async Task<Lieferant?> FindByCompanyNameAsync(string? companyName, int firmaId)
    {
        if (string.IsNullOrWhiteSpace(companyName))
            return null;

        await _db.EnsureSessionValidAsync();
        var fid = firmaId > 0 ? firmaId : FirmaId;
        var response = await _db.Client
            .From<Lieferant>()
            .Where(x => x.FirmaId == fid)
            .Get();

        // Normalisiere für robusten Vergleich (Trim + Lower)
        var needle = companyName.Trim().ToLowerInvariant();
        // Rank 0 is an exact match, 1 a substring match, 2 neither; FirstOrDefault then drops rank
        // 2, so an exact match such as "müller" beats "müller gmbh". The needle is trimmed but
        // stored names are not, so a stored trailing space turns an exact match into a substring
        // match.
        return response.Models
            .OrderBy(l => 
            {
                var val = (l.Firmaname ?? l.Name ?? "").ToLowerInvariant();
                return val == needle ? 0 : val.Contains(needle) ? 1 : 2;
            })
            .FirstOrDefault(l => (l.Firmaname ?? l.Name ?? "").ToLowerInvariant().Contains(needle));
    }

    /// <summary>
    /// The server filter only limits to the company; keeping shared entries and those of userId
    /// happens in memory afterwards.
    /// </summary>
    public async Task<List<LieferantPosition>> GetLieferantPositionenAsync(int firmaId, Guid userId)
    {
        await _db.EnsureSessionValidAsync();
        var fid = firmaId > 0 ? firmaId : FirmaId;
        var response = await _db.Client
            .From<LieferantPosition>()
            .Where(x => x.FirmaId == fid)
            .Order(x => x.LieferantName, Ordering.Ascending)
            .Get();

        // Filter client-side for shared positions and own user positions
        return response.Models.Where(x => x.IsShared || x.UserId == userId).ToList();
    }

    /// <summary>
    /// Company id and both timestamps are stamped before the insert, replacing caller values.
    /// </summary>
    public async Task<LieferantPosition?> AddLieferantPositionAsync(LieferantPosition position)
    {
        await _db.EnsureSessionValidAsync();
        position.FirmaId = FirmaId;
        position.ErstelltAm = DateTime.Now;
        position.GeaendertAm = DateTime.Now;
        var response = await _db.Client.From<LieferantPosition>().Insert(position);
        return response.Model;
    }

    /// <summary>
    /// Only GeaendertAm is stamped; the update is limited to the given id within the current
    /// company.
    /// </summary>
    public async Task<LieferantPosition?> UpdateLieferantPositionAsync(LieferantPosition position)
    {
        await _db.EnsureSessionValidAsync();
        position.GeaendertAm = DateTime.Now;
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<LieferantPosition>()
            .Where(x => x.Id == position.Id && x.FirmaId == firmaId)
            .Update(position);
        return response.Model;
    }

    public async Task DeleteLieferantPositionAsync(int id)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        await _db.Client.From<LieferantPosition>().Where(x => x.Id == id && x.FirmaId == firmaId).Delete();
    }

    /// <summary>
    /// One procurement profile per supplier is expected; if several exist, an arbitrary one is
    /// returned.
    /// </summary>
    public async Task<LieferantBeschaffungsprofil?> GetBeschaffungsprofilAsync(int lieferantId)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<LieferantBeschaffungsprofil>()
            .Where(x => x.FirmaId == firmaId && x.LieferantId == lieferantId)
            .Limit(1)
            .Get();
        return response.Models.FirstOrDefault();
    }

    /// <summary>
    /// Id 0 means insert, any other Id means an update within the current company; GeaendertAm is
    /// set on both paths, ErstelltAm and FirmaId only on insert.
    /// </summary>
    public async Task<LieferantBeschaffungsprofil?> SaveBeschaffungsprofilAsync(LieferantBeschaffungsprofil profil)
    {
        await _db.EnsureSessionValidAsync();
        profil.GeaendertAm = DateTime.Now;
        if (profil.Id == 0)
        {
            profil.FirmaId = FirmaId;
            profil.ErstelltAm = DateTime.Now;
            var response = await _db.Client.From<LieferantBeschaffungsprofil>().Insert(profil);
            return response.Model;
        }
        else
        {
            var firmaId = FirmaId;
            var response = await _db.Client
                .From<LieferantBeschaffungsprofil>()
                .Where(x => x.Id == profil.Id && x.FirmaId == firmaId)
                .Update(profil);
            return response.Model;
        }
    }

    /// <summary>
    /// Keywords of one supplier, highest weight first.
    /// </summary>
    public async Task<List<LieferantBeschaffungsKategorie>> GetBeschaffungsKategorienAsync(int lieferantId)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<LieferantBeschaffungsKategorie>()
            .Where(x => x.FirmaId == firmaId && x.LieferantId == lieferantId)
            .Order(x => x.Gewichtung, Ordering.Descending)
            .Get();
        return response.Models;
    }

    /// <summary>
    /// All keywords of the company, unordered.
    /// </summary>
    public async Task<List<LieferantBeschaffungsKategorie>> GetAllBeschaffungsKategorienAsync()
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<LieferantBeschaffungsKategorie>()
            .Where(x => x.FirmaId == firmaId)
            .Get();
        return response.Models;
    }

    public async Task<LieferantBeschaffungsKategorie?> AddBeschaffungsKategorieAsync(LieferantBeschaffungsKategorie kategorie)
    {
        await _db.EnsureSessionValidAsync();
        kategorie.FirmaId = FirmaId;
        kategorie.ErstelltAm = DateTime.Now;
        var response = await _db.Client.From<LieferantBeschaffungsKategorie>().Insert(kategorie);
        return response.Model;
    }

    public async Task<LieferantBeschaffungsKategorie?> UpdateBeschaffungsKategorieAsync(LieferantBeschaffungsKategorie kategorie)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<LieferantBeschaffungsKategorie>()
            .Where(x => x.Id == kategorie.Id && x.FirmaId == firmaId)
            .Update(kategorie);
        return response.Model;
    }

    public async Task DeleteBeschaffungsKategorieAsync(int id)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        await _db.Client.From<LieferantBeschaffungsKategorie>().Where(x => x.Id == id && x.FirmaId == firmaId).Delete();
    }

    /// <summary>
    /// Removes every keyword row of one profile in the current company in a single delete.
    /// </summary>
    public async Task DeleteBeschaffungsKategorienByProfilAsync(int profilId)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        await _db.Client.From<LieferantBeschaffungsKategorie>()
            .Where(x => x.ProfilId == profilId && x.FirmaId == firmaId)
            .Delete();
    }

    /// <summary>
    /// Ranks suppliers by how well a term matches their procurement notes and keywords, returning
    /// at most limit results.
    /// </summary>
    public async Task<List<LieferantSuchergebnis>> SucheLieferantenNachBeschaffungAsync(string suchbegriff, int firmaId, int limit = 20)
    {
        // A blank term returns an empty list before any session check or query.
        if (string.IsNullOrWhiteSpace(suchbegriff))
            return new List<LieferantSuchergebnis>();

        await _db.EnsureSessionValidAsync();
        var fid = firmaId > 0 ? firmaId : FirmaId;

        // Normalisierung: Trim + ToLowerInvariant (Außen-Whitespace, Groß-/Kleinschreibung)
        var needle = suchbegriff.Trim().ToLowerInvariant();

        // Alle Profile und Kategorien der Firma holen (client-seitiges Filtern)
        var profileResult = await _db.Client
            .From<LieferantBeschaffungsprofil>()
            .Where(x => x.FirmaId == fid)
            .Get();

        var kategorienResult = await _db.Client
            .From<LieferantBeschaffungsKategorie>()
            .Where(x => x.FirmaId == fid)
            .Get();

        // Client-seitig filtern
        var hinweisTreffer = profileResult.Models
            .Where(p => !string.IsNullOrWhiteSpace(p.Einkaufshinweis) &&
                p.Einkaufshinweis!.ToLowerInvariant().Contains(needle))
            .Select(p => new { p.LieferantId, Score = 100.0, Quelle = "Einkaufshinweis", IstNegativ = false })
            .ToList();

        // A keyword row hits when its keyword, main or sub category contains the term; its weight
        // becomes the score and IstNegativ decides on which side it counts.
        var kategorienTreffer = kategorienResult.Models
            .Where(k => k.Keyword.ToLowerInvariant().Contains(needle)
                     || (k.Hauptkategorie ?? "").ToLowerInvariant().Contains(needle)
                     || (k.Unterkategorie ?? "").ToLowerInvariant().Contains(needle))
            .Select(k => new { k.LieferantId, Score = (double)k.Gewichtung, Quelle = k.HerkunftAnzeige, IstNegativ = k.IstNegativ })
            .ToList();

        // Treffer nach Lieferant gruppieren: Positiv- und Negativ-Score getrennt summieren
        var allTreffer = hinweisTreffer.Concat(kategorienTreffer)
            .GroupBy(t => t.LieferantId)
            .Select(g => new
            {
                LieferantId = g.Key,
                PositivScore = g.Where(t => !t.IstNegativ).Sum(t => t.Score),
                NegativScore = g.Where(t => t.IstNegativ).Sum(t => t.Score),
                HatNegativ = g.Any(t => t.IstNegativ),
                Quellen = string.Join(", ", g.Select(t => t.Quelle).Distinct())
            })
            .OrderByDescending(x => x.PositivScore - x.NegativScore) // Netto-Score: Positiv - Negativ
            .Take(limit)
            .ToList();

        // Lieferant-Namen holen (alle, da lieferantId vom Profil/Kategorie kommt)
        var lieferantenResult = await _db.Client
            .From<Lieferant>()
            .Where(x => x.FirmaId == fid)
            .Get();

        // Id maps to name and company name, with null ids keyed as 0 and null names replaced by
        // empty strings.
        var nameMap = lieferantenResult.Models.ToDictionary(l => l.Id ?? 0, l => (l.Name ?? "", l.Firmaname ?? ""));

        return allTreffer.Select(t =>
        {
            // When no supplier has this id, n stays the default tuple and both names in the result
            // are null.
            nameMap.TryGetValue(t.LieferantId, out var n);
            // RelevanzScore is the net score clamped at 0, while HatNegativTreffer still reports
            // that a negative hit was involved.
            return new LieferantSuchergebnis
            {
                LieferantId = t.LieferantId,
                LieferantName = n.Item1,
                Firmaname = n.Item2,
                RelevanzScore = Math.Max(0, t.PositivScore - t.NegativScore), // Netto-Score: Positiv - Negativ (niemals unter 0)
                HatNegativTreffer = t.HatNegativ,
                TrefferInfo = t.Quellen
            };
        }).ToList();
    }

    /// <summary>
    /// Supplier categories of the company in their configured SortOrder.
    /// </summary>
    public async Task<List<LieferantenKategorie>> GetAllLieferantenKategorienAsync()
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<LieferantenKategorie>()
            .Where(x => x.FirmaId == firmaId)
            .Order(x => x.SortOrder, Ordering.Ascending)
            .Get();
        return response.Models;
    }

    /// <summary>
    /// Company id and both timestamps are stamped before the insert.
    /// </summary>
    public async Task<LieferantenKategorie?> AddLieferantenKategorieAsync(LieferantenKategorie kategorie)
    {
        await _db.EnsureSessionValidAsync();
        kategorie.FirmaId = FirmaId;
        kategorie.ErstelltAm = DateTime.Now;
        kategorie.GeaendertAm = DateTime.Now;
        var response = await _db.Client.From<LieferantenKategorie>().Insert(kategorie);
        return response.Model;
    }

    /// <summary>
    /// Only GeaendertAm is stamped before the update; no company filter is added here, and FirmaId
    /// is sent as the caller left it.
    /// </summary>
    public async Task<LieferantenKategorie?> UpdateLieferantenKategorieAsync(LieferantenKategorie kategorie)
    {
        await _db.EnsureSessionValidAsync();
        kategorie.GeaendertAm = DateTime.Now;
        var response = await _db.Client.From<LieferantenKategorie>().Update(kategorie);
        return response.Model;
    }

    /// <summary>
    /// Assignments are removed before the category so that no assignment row is left referring to
    /// the removed category id.
    /// </summary>
    public async Task DeleteLieferantenKategorieAsync(int id)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        // First delete all assignments
        await _db.Client.From<LieferantKategorieZuordnung>()
            .Where(x => x.KategorieId == id && x.FirmaId == firmaId)
            .Delete();
        // Then delete the category
        await _db.Client.From<LieferantenKategorie>().Where(x => x.Id == id && x.FirmaId == firmaId).Delete();
    }

    /// <summary>
    /// Assignments of one supplier, enriched with the name and colour of their category from a
    /// second query.
    /// </summary>
    public async Task<List<LieferantKategorieZuordnung>> GetKategorieZuordnungenAsync(int lieferantId)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<LieferantKategorieZuordnung>()
            .Where(x => x.FirmaId == firmaId && x.LieferantId == lieferantId)
            .Get();

        // This call runs its own session check and loads all categories of the company, which are
        // then looked up by id.
        var categories = await GetAllLieferantenKategorienAsync();
        var categoryMap = categories.ToDictionary(c => c.Id, c => (c.Name, c.Farbe));
        foreach (var zuordnung in response.Models)
        {
            // An assignment whose category is not found keeps whatever KategorieName and
            // KategorieFarbe it already had.
            if (categoryMap.TryGetValue(zuordnung.KategorieId, out var kategorieInfo))
            {
                zuordnung.KategorieName = kategorieInfo.Name;
                zuordnung.KategorieFarbe = kategorieInfo.Farbe;
            }
        }
        return response.Models;
    }

    /// <summary>
    /// Same enrichment as for one supplier, applied to every assignment of the company.
    /// </summary>
    public async Task<List<LieferantKategorieZuordnung>> GetAllKategorieZuordnungenAsync()
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        var response = await _db.Client
            .From<LieferantKategorieZuordnung>()
            .Where(x => x.FirmaId == firmaId)
            .Get();

        var categories = await GetAllLieferantenKategorienAsync();
        var categoryMap = categories.ToDictionary(c => c.Id, c => (c.Name, c.Farbe));
        foreach (var zuordnung in response.Models)
        {
            if (categoryMap.TryGetValue(zuordnung.KategorieId, out var kategorieInfo))
            {
                zuordnung.KategorieName = kategorieInfo.Name;
                zuordnung.KategorieFarbe = kategorieInfo.Farbe;
            }
        }
        return response.Models;
    }

    /// <summary>
    /// Company id and assignment time are stamped before the insert; no duplicate check for the
    /// same supplier and category happens here.
    /// </summary>
    public async Task<LieferantKategorieZuordnung?> AddKategorieZuordnungAsync(LieferantKategorieZuordnung zuordnung)
    {
        await _db.EnsureSessionValidAsync();
        zuordnung.FirmaId = FirmaId;
        zuordnung.ZugeordnetAm = DateTime.Now;
        var response = await _db.Client.From<LieferantKategorieZuordnung>().Insert(zuordnung);
        return response.Model;
    }

    public async Task DeleteKategorieZuordnungAsync(int id)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        await _db.Client.From<LieferantKategorieZuordnung>().Where(x => x.Id == id && x.FirmaId == firmaId).Delete();
    }
}
