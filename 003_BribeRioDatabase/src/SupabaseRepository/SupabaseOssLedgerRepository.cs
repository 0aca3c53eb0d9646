/*
 * Reads and writes one firm's OSS ledger entries and the quarterly exchange rates through the
 * Supabase Postgrest client. Every ledger query filters on the id of the firm currently loaded in
 * the shared database object, and inserts stamp that id onto new rows. The list reads fetch in
 * id-ordered pages of 500 rows through a shared page loader, then sort the combined result in
 * memory. Each public method first ensures a valid session before it touches the client.
 */
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Tax;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Supabase-Implementierung des <see cref="IOssLedgerRepository"/>.
/// Der OSS-Ledger ist mandantengebunden (Filter auf die aktuell geladene Firma).
/// </summary>
public sealed class SupabaseOssLedgerRepository : IOssLedgerRepository
{
    /// <summary>
    /// Shared database object: supplies the Postgrest client, the session check and the currently
    /// loaded firm whose id scopes every ledger query.
    /// </summary>
    private readonly DatabaseSupabase _db;

    /// <summary>Seitengroesse des stabilen Aufzaehlungsverfahrens.</summary>
    internal const int SeitenGroesse = 500;

    public SupabaseOssLedgerRepository(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>Id der aktuell geladenen Firma.</summary>
    private int FirmaId => _db.FirmenModel?.Id ?? 0;

    /// <inheritdoc />
    public async Task<IReadOnlyList<OssTransaction>> GetTransaktionenAsync(int jahr, int quartal)
    {
        // The firm id is copied once so that every page request in this call filters on the same
        // firm.
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;

        // The callback receives the last id already read and returns the next page. The selector
        // supplies each row's id for the next cursor, and the message is passed for the case of an
        // invalid page.
        var liste = await ExportSeitenLader.LadeAlleNachLongIdAsync(
                async letzteId =>
                {
                    var abfrage = _db.Client.From<OssTransaction>()
                        .Where(x => x.FirmaId == firmaId)
                        .Where(x => x.OssJahr == jahr)
                        .Where(x => x.OssQuartal == quartal);
                    // Ascending id order is what makes the last-id cursor work. Range(0,
                    // SeitenGroesse - 1) requests at most 500 rows per page.
                    var antwort = await PostgrestSeiten.NachId(abfrage, letzteId)
                        .Order("id", Ordering.Ascending)
                        .Range(0, SeitenGroesse - 1)
                        .Get();
                    // A missing model list is turned into an empty page.
                    return antwort.Models ?? new List<OssTransaction>();
                },
                t => t.Id,
                "Das OSS-Verzeichnis konnte nicht vollständig gelesen werden " +
                "(ungültige Datenseite).");

        // Paging returns rows in id order, so the result is re-sorted by tax date, with id as the
        // tie-breaker for equal dates.
        return liste.OrderBy(t => t.SteuerStichtag).ThenBy(t => t.Id).ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<OssTransaction>> GetOffeneTransaktionenAsync(int jahr, int quartal)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        // Enum-Werte sind serverseitig per Name gespeichert.
        var offen = nameof(OssTransactionStatus.Offen);

        var liste = await ExportSeitenLader.LadeAlleNachLongIdAsync(
                async letzteId =>
                {
                    var abfrage = _db.Client.From<OssTransaction>()
                        .Where(x => x.FirmaId == firmaId)
                        .Where(x => x.OssJahr == jahr)
                        .Where(x => x.OssQuartal == quartal)
                        .Where(x => x.Status == offen);
                    var antwort = await PostgrestSeiten.NachId(abfrage, letzteId)
                        .Order("id", Ordering.Ascending)
                        .Range(0, SeitenGroesse - 1)
                        .Get();
                    return antwort.Models ?? new List<OssTransaction>();
                },
                t => t.Id,
                "Das OSS-Verzeichnis konnte nicht vollständig gelesen werden " +
                "(ungültige Datenseite).");

        return liste.OrderBy(t => t.SteuerStichtag).ThenBy(t => t.Id).ToList();
    }

    /// <inheritdoc />
    public async Task<OssTransaction?> GetTransaktionAsync(string belegTyp, string belegNummer, int positionNr)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        // Null document keys become empty strings, so the filter then matches rows with empty
        // values.
        var typ = belegTyp ?? string.Empty;
        var nr = belegNummer ?? string.Empty;

        var q = await _db.Client.From<OssTransaction>()
            .Where(x => x.FirmaId == firmaId)
            .Where(x => x.BelegTyp == typ)
            .Where(x => x.BelegNummer == nr)
            .Where(x => x.PositionNr == positionNr)
            .Order("id", Ordering.Descending)
            .Limit(1)
            .Get();
        return q.Models?.FirstOrDefault();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<OssTransaction>> GetTransaktionenZuUrsprungAsync(long ursprungTransaktionId)
    {
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        // Invariant formatting keeps the filter value free of group separators, so 12345 is sent
        // as "12345".
        var ursprung = ursprungTransaktionId.ToString(System.Globalization.CultureInfo.InvariantCulture);

        var liste = await ExportSeitenLader.LadeAlleNachLongIdAsync(
                async letzteId =>
                {
                    var abfrage = _db.Client.From<OssTransaction>()
                        .Where(x => x.FirmaId == firmaId)
                        .Filter("ursprung_transaktion_id", Operator.Equals, ursprung);
                    var antwort = await PostgrestSeiten.NachId(abfrage, letzteId)
                        .Order("id", Ordering.Ascending)
                        .Range(0, SeitenGroesse - 1)
                        .Get();
                    return antwort.Models ?? new List<OssTransaction>();
                },
                t => t.Id,
                "Die Minderungen zur Originalrechnung konnten nicht vollständig gelesen werden " +
                "(ungültige Datenseite).");

        // These rows are ordered only by id, not by tax date.
        return liste.OrderBy(t => t.Id).ToList();
    }

    /// <inheritdoc />
    public async Task<OssTransaction> AddTransaktionAsync(OssTransaction transaktion)
    {
        if (transaktion is null) throw new ArgumentNullException(nameof(transaktion));
        // Validation runs before any server call. The caller's FirmaId is overwritten with the
        // loaded firm.
        OssLedgerEintragPruefung.Pruefe(transaktion);
        await _db.EnsureSessionValidAsync();
        transaktion.FirmaId = FirmaId;

        var antwort = await _db.Client.From<OssTransaction>().Insert(transaktion);
        // If the server returns no row, the passed object is returned as it is.
        return antwort.Models?.FirstOrDefault() ?? transaktion;
    }

    /// <inheritdoc />
    public async Task<int> SetzeStatusAsync(IReadOnlyList<long> ids, OssTransactionStatus status)
    {
        // A null or empty id list returns 0 without a server call.
        if (ids is null || ids.Count == 0) return 0;
        await _db.EnsureSessionValidAsync();
        var firmaId = FirmaId;
        // Stored as the enum name, matching the string filter used for open entries.
        var neuerStatus = status.ToString();
        var geaendert = 0;

        // Each id is updated on its own. The count sums the rows the server returns, so ids
        // belonging to another firm add 0; for example, three ids with one foreign id give 2.
        foreach (var id in ids)
        {
            var antwort = await _db.Client.From<OssTransaction>()
                .Where(x => x.FirmaId == firmaId && x.Id == id)
                .Set(x => x.Status, neuerStatus)
                .Update();
            geaendert += antwort.Models?.Count ?? 0;
        }

        return geaendert;
    }

    /// <inheritdoc />
    public async Task<OssExchangeRate?> GetWechselkursAsync(string waehrung, int jahr, int quartal)
    {
        await _db.EnsureSessionValidAsync();
        // Exchange rates are not filtered by firm. The currency is uppercased, so "chf" matches
        // "CHF".
        var w = (waehrung ?? string.Empty).ToUpperInvariant();

        var antwort = await _db.Client.From<OssExchangeRate>()
            .Where(x => x.Waehrung == w)
            .Where(x => x.Jahr == jahr)
            .Where(x => x.Quartal == quartal)
            .Order("kurs_datum", Ordering.Descending)
            .Limit(1)
            .Get();
        return antwort.Models?.FirstOrDefault();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<OssExchangeRate>> GetWechselkurseAsync(int jahr, int quartal)
    {
        await _db.EnsureSessionValidAsync();

        var antwort = await _db.Client.From<OssExchangeRate>()
            .Where(x => x.Jahr == jahr && x.Quartal == quartal)
            .Order("waehrung", Ordering.Ascending)
            .Get();
        // A missing model list is returned as an empty list.
        return antwort.Models ?? new List<OssExchangeRate>();
    }

    /// <inheritdoc />
    public async Task<OssExchangeRate> UpsertWechselkursAsync(OssExchangeRate kurs)
    {
        if (kurs is null) throw new ArgumentNullException(nameof(kurs));
        await _db.EnsureSessionValidAsync();
        // The currency is normalised before the lookup, so the lookup and the stored value use the
        // same spelling.
        kurs.Waehrung = (kurs.Waehrung ?? string.Empty).ToUpperInvariant();

        // This is a read-then-write upsert: it inserts when no rate exists for the currency and
        // quarter, and otherwise updates the row that was found.
        var vorhanden = await GetWechselkursAsync(kurs.Waehrung, kurs.Jahr, kurs.Quartal);
        if (vorhanden is null)
        {
            var neu = await _db.Client.From<OssExchangeRate>().Insert(kurs);
            return neu.Models?.FirstOrDefault() ?? kurs;
        }

        // Taking over the existing id makes the update replace that row instead of adding a new
        // one.
        kurs.Id = vorhanden.Id;
        var id = kurs.Id;
        var aktualisiert = await _db.Client.From<OssExchangeRate>()
            .Where(x => x.Id == id)
            .Update(kurs);
        return aktualisiert.Models?.FirstOrDefault() ?? kurs;
    }
}
