/*
 * Gives the analysis layer read access to business data by passing each request on to a repository
 * of the wrapped database object. Search results are capped, and statistics and query calls are
 * scoped to the current firm's id, with 0 when no firm is loaded. Repository enumerables are
 * turned into lists before they are returned. Only two members do extra work: the inbox
 * aggregation, which merges and sorts headers from several mail accounts and skips accounts that
 * fail, and the calendar lookup, which builds a provider for the current user on each call.
 */
using BribeRio.Database;
using BribeRio.Database.SupabaseRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Statistik;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Datenzugriff der KI-Analyse: liest über die vorhandenen Repositories der
/// IBribeRioDatabase.
/// </summary>
public sealed class AnalyseKiDatenService : IAnalyseKiDaten
{
    /// <summary>
    /// Every repository, the current firm and the current user link come from this one object.
    /// </summary>
    private readonly IBribeRioDatabase _db;

    public AnalyseKiBerechtigungen Rechte { get; }
    /// <summary>
    /// Local wall-clock time, not UTC.
    /// </summary>
    public DateTime Jetzt => DateTime.Now;

    public AnalyseKiDatenService(IBribeRioDatabase db, AnalyseKiBerechtigungen rechte)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        Rechte = rechte ?? throw new ArgumentNullException(nameof(rechte));
    }

    /// <summary>
    /// Built again on every call, so FirmaId follows the firm loaded at that moment. With no firm
    /// loaded it becomes 0.
    /// </summary>
    private StatistikFilter Filter(DateTime von, DateTime bis) => new()
    {
        FirmaId = _db.FirmenModel?.Id ?? 0,
        VonDatum = von,
        BisDatum = bis
    };

    public async Task<IReadOnlyList<Kunde>> KundenSuchenAsync(string? suchbegriff, int max, CancellationToken ct)
    {
        // Always asks for page 1 and clamps the size to 1..10, so max 0 becomes 1 and max 50
        // becomes 10.
        return await _db.Kunden.GetPagedKundenAsync(1, Math.Clamp(max, 1, 10), suchbegriff);
    }

    public async Task<IReadOnlyList<Kunde>> NeuesteKundenAsync(int max, CancellationToken ct)
        => await _db.Kunden.GetNeuesteKundenAsync(Math.Clamp(max, 1, 10));

    public async Task<IReadOnlyList<Produkt>> ProdukteSuchenAsync(string? suchbegriff, int max, CancellationToken ct)
    {
        // Clamps the size to 1..10 on page 1, like the customer search.
        return await _db.Produkte.GetPagedProdukteAsync(1, Math.Clamp(max, 1, 10), suchbegriff);
    }

    public async Task<Kunde?> KundeLadenAsync(int kundeId, CancellationToken ct)
        => await _db.Kunden.GetKundeByIdAsync(kundeId);

    public async Task<IReadOnlyList<Dokument>> BelegeZuKundeAsync(int kundeId, CancellationToken ct)
        => await _db.Dokumente.GetDokumenteByKundeIdAsync(kundeId);

    public async Task<IReadOnlyList<Dokument>> BelegeImZeitraumAsync(DateTime von, DateTime bis, CancellationToken ct)
        => await _db.Dokumente.GetDokumenteByDatumRangeAsync(von, bis);

    public Task<UmsatzKennzahlenDto> UmsatzKennzahlenAsync(DateTime von, DateTime bis, CancellationToken ct)
        => _db.StatistikAuswertung.GetUmsatzKennzahlenRangeAsync(Filter(von, bis), ct);

    public async Task<IReadOnlyList<RevenuePeriodDto>> UmsatzProMonatAsync(DateTime von, DateTime bis, CancellationToken ct)
        => await _db.StatistikAuswertung.GetRevenueByMonthAsync(Filter(von, bis), ct);

    public async Task<IReadOnlyList<TopCustomerDto>> TopKundenAsync(DateTime von, DateTime bis, int top, CancellationToken ct)
        => await _db.StatistikAuswertung.GetTopCustomersByRevenueAsync(Filter(von, bis), top, ct);

    public async Task<IReadOnlyList<TopProductDto>> TopProdukteAsync(DateTime von, DateTime bis, int top, CancellationToken ct)
        => await _db.StatistikAuswertung.GetTopProductsByRevenueAsync(Filter(von, bis), top, ct);

    public async Task<IReadOnlyList<SalesFrequencyDto>> SlowMoverAsync(DateTime von, DateTime bis, int top, CancellationToken ct)
        => await _db.StatistikAuswertung.GetSlowMovingProductsAsync(Filter(von, bis), top, ct);

    public async Task<IReadOnlyList<Lagerbestand>> LagerbestaendeAsync(CancellationToken ct)
        => (await _db.Lager.GetLagerbestandAsync()).ToList();

    public async Task<IReadOnlyList<BribeRio.SharedModels.Versand.Shipment>> SendungenAsync(CancellationToken ct)
        => (await _db.Versand.GetShipmentsAsync()).ToList();

    public async Task<IReadOnlyList<BribeRio.SharedModels.Versand.ShipmentStatusHistorie>> SendungHistorieAsync(int shipmentId, CancellationToken ct)
        => await _db.Versand.GetStatusHistorieAsync(shipmentId);

    public async Task<IReadOnlyList<EinkaufBestellung>> EinkaufBestellungenAsync(CancellationToken ct)
        => await _db.EinkaufBestellungen.GetBestellungenAsync(null);

    public async Task<IReadOnlyList<EmailReceivedModel>> EmailsEingangZuKundeAsync(int kundeId, CancellationToken ct)
        => (await _db.EmailReceived.GetForKundeAsync(kundeId)).ToList();

    public async Task<IReadOnlyList<EmailSendLogModel>> EmailsAusgangZuKundeAsync(int kundeId, CancellationToken ct)
        => (await _db.EmailSendLog.GetForKundeAsync(kundeId)).ToList();

    public Firma? Firma => _db.FirmenModel;

    public async Task<Dokument?> BelegLadenAsync(int belegId, CancellationToken ct)
        => await _db.Dokumente.GetDokumentByIdAsync(belegId);

    public async Task<IReadOnlyList<DokumentPositionSnapshot>> BelegPositionenAsync(int belegId, CancellationToken ct)
        => await _db.Dokumente.GetDokumentPositionenByDokumentIdAsync(belegId);

    public async Task<IReadOnlyList<EmailReceivedModel>> EmailsEingangNeuesteAsync(int maxJeKonto, CancellationToken ct)
    {
        var ergebnis = new List<EmailReceivedModel>();
        List<EmailKonto>? konten;
        try
        {
            // A null account list is treated as having no accounts.
            konten = await _db.EmailKonten.GetForCurrentFirmaAsync() ?? new List<EmailKonto>();
        }
        catch
        {
            // If the account lookup throws, the method returns an empty list instead of failing.
            return ergebnis;
        }

        foreach (var konto in konten)
        {
            // This runs outside the per-account try, so a cancellation stops the loop and reaches
            // the caller instead of being swallowed.
            ct.ThrowIfCancellationRequested();
            try
            {
                var header = await _db.EmailReceived.GetHeadersAsync(
                    konto.Id, "INBOX", Math.Clamp(maxJeKonto, 1, 100), 0);
                foreach (var m in header)
                {
                    // Headers that come back without an account id get the id of the account they
                    // were read from, so each mail can be traced to its account.
                    if (m.KontoId == 0)
                        m.KontoId = konto.Id;
                }
                ergebnis.AddRange(header);
            }
            catch
            {
                // Konto überspringen, falls lesen fehlschlägt.
            }
        }

        // Merges all accounts and sorts newest first by Datum.
        return ergebnis.OrderByDescending(m => m.Datum).ToList();
    }

    public async Task<IReadOnlyList<LagerOrt>> LagerOrteAsync(CancellationToken ct)
        => (await _db.Lager.GetLagerorte()).ToList();

    public async Task<IReadOnlyList<BribeRio.SharedModels.Kalender.CalendarEventModel>> KalenderEventsAsync(
        DateTime von, DateTime bis, CancellationToken ct)
    {
        // Falls back to Guid.Empty when no user-firm link is present. The filter then names only
        // that one id.
        var benutzer = _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;
        // A new provider is created on each call. Its user delegate returns the id captured above.
        var provider = new BribeRio.Database.Kalender.TerminCalendarProvider(_db.Kalender, () => benutzer);
        var filter = new BribeRio.SharedModels.Kalender.KalenderFilter
        {
            BenutzerIds = new List<Guid> { benutzer }
        };
        return await provider.GetEventsAsync(von, bis, filter, ct);
    }

    public Task<AnalyseKiTabelle> DatenAbfrageAsync(AnalyseKiAbfrage abfrage, AnalyseKiAnsicht ansicht,
        string filterBeschreibung, CancellationToken ct)
        => _db.AnalyseKiAbfragen.AbfragenAsync(abfrage, ansicht, filterBeschreibung, _db.FirmenModel?.Id ?? 0, ct);

    public Task<KundenKennzahlErgebnis> KundenKennzahlenAsync(
        IReadOnlyList<KundenKennzahlAnforderung> anforderungen, CancellationToken ct)
        => _db.KundenKennzahlen.BerechneAsync(anforderungen, _db.FirmenModel?.Id ?? 0, DateTime.Now, ct);

    /// <summary>
    /// True only for the SQL Server repository; the Supabase backend has no SQL query repository.
    /// An exception while resolving the repository counts as unavailable.
    /// </summary>
    public bool SqlAbfragenMoeglich
    {
        get
        {
            try
            {
                // Reading the property can itself throw, which is why it sits inside the try.
                var repo = _db.AnalyseKiSqlAbfragen;
                return repo is SqlRepository.SqlAnalyseKiSqlAbfrageRepository;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Only the SQL Server repository runs SQL queries, so the dialect is "tsql", also when no SQL
    /// queries are possible.
    /// </summary>
    public string SqlDialekt => "tsql";

    public Task<SqlRepository.AnalyseKiSqlErgebnis> SqlAbfrageAsync(string finalesSql, string filterBeschreibung, CancellationToken ct)
        => _db.AnalyseKiSqlAbfragen.AbfragenAsync(finalesSql, filterBeschreibung, _db.FirmenModel?.Id ?? 0, ct);

    public Task<IReadOnlyList<SqlRepository.AnalyseKiSqlViewSchema>> SqlSchemaAsync(CancellationToken ct)
        => _db.AnalyseKiSqlAbfragen.SchemaAsync(ct);
}
