/*
 * Reads the payment ledger, the VAT status periods and the fiscal year periods of the session
 * company from PostgREST tables, and maps the two period tables to model rows. GetEuerDatenAsync
 * gathers payment transactions from three queries into one id-keyed set. It then loads their
 * allocations in id blocks, and after that the documents and receipts those allocations point to.
 * Every read filters by the company id taken from the session model at call time. Absent or
 * failing optional tables yield empty results or zero counts rather than exceptions.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Models;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Buchhaltung;
using BribeRio.SharedModels.Tax.Euer;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Zeile der Tabelle <c>firma_umsatzsteuerstatus</c>: Umsatzsteuerstatus einer Firma je Zeitraum.
/// </summary>
[Table("firma_umsatzsteuerstatus")]
public sealed class FirmaUmsatzsteuerStatusZeile : BaseModel
{
    /// <summary>Primaerschluessel der Tabelle.</summary>
    [PrimaryKey("id", false)]
    public int Id { get; set; }

    /// <summary>Firma.</summary>
    [Column("firma_id", NullValueHandling.Include)]
    public int FirmaId { get; set; }

    /// <summary>Rohwert des <see cref="UmsatzsteuerStatusArt"/>-Enums.</summary>
    [Column("art", NullValueHandling.Include)]
    public int Art { get; set; }

    /// <summary>Zeitraumanfang inklusive.</summary>
    [Column("gueltig_von", NullValueHandling.Include)]
    public DateTime GueltigVon { get; set; }

    /// <summary>Zeitraumende inklusive (<c>null</c> = offen).</summary>
    [Column("gueltig_bis", NullValueHandling.Include)]
    public DateTime? GueltigBis { get; set; }

    /// <summary>Herkunft des Eintrags.</summary>
    [Column("quelle", NullValueHandling.Include)]
    public string? Quelle { get; set; }
}

/// <summary>Zeile der Tabelle <c>firma_wirtschaftsjahr</c>: Wirtschaftsjahr einer Firma je Zeitraum.</summary>
[Table("firma_wirtschaftsjahr")]
public sealed class FirmaWirtschaftsjahrZeile : BaseModel
{
    /// <summary>Primaerschluessel der Tabelle.</summary>
    [PrimaryKey("id", false)]
    public int Id { get; set; }

    /// <summary>Firma.</summary>
    [Column("firma_id", NullValueHandling.Include)]
    public int FirmaId { get; set; }

    /// <summary>Wirtschaftsjahrbeginn als Monat 1 bis 12.</summary>
    [Column("beginn_monat", NullValueHandling.Include)]
    public int BeginnMonat { get; set; }

    /// <summary>Zeitraumanfang inklusive.</summary>
    [Column("gueltig_von", NullValueHandling.Include)]
    public DateTime GueltigVon { get; set; }

    /// <summary>Zeitraumende inklusive (<c>null</c> = offen).</summary>
    [Column("gueltig_bis", NullValueHandling.Include)]
    public DateTime? GueltigBis { get; set; }

    /// <summary>Herkunft des Eintrags.</summary>
    [Column("quelle", NullValueHandling.Include)]
    public string? Quelle { get; set; }
}

/// <summary>
/// Supabase-Unterbau des Zahlungsledger-Ports (<see cref="IZahlungsledgerRepository"/>).
/// </summary>
public sealed class SupabaseZahlungsledgerRepository : IZahlungsledgerRepository
{
    /// <summary>PostgREST-Seitengroesse.</summary>
    private const int Seite = 500;

    /// <summary>
    /// Shared Supabase base; it supplies the client, session validation and the currently loaded
    /// company model.
    /// </summary>
    private readonly DatabaseSupabase _db;

    /// <summary>Erzeugt das Repository ueber dem Supabase-Unterbau.</summary>
    /// <param name="db">Supabase-Unterbau.</param>
    public SupabaseZahlungsledgerRepository(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>Session-Firma; 0, solange keine Firma geladen ist.</summary>
    private int FirmaId => _db.FirmenModel?.Id ?? 0;

    /// <inheritdoc />
    public async Task<EuerLedgerDaten> GetEuerDatenAsync(DateTime von, DateTime bis)
    {
        // Returned as is on early exits, so LedgerVorhanden stays false when the first ledger load
        // fails.
        var daten = new EuerLedgerDaten();
        await _db.EnsureSessionValidAsync();
        int firmaId = FirmaId;
        var vonTag = von.Date;
        // Stretches the end to the last tick of the day, e.g. bis at 15:00 becomes
        // 23:59:59.9999999 of that same day, so transactions booked later that day still match.
        var bisTag = bis.Date.AddDays(1).AddTicks(-1); // inklusiv

        // Zahlungsvorgaenge des Zeitraums nach Buchungsdatum.
        var nachId = new Dictionary<int, PaymentTransaction>();
        // Only this first load is wrapped; its failure is read as the ledger tables not existing,
        // while errors in the later loads reach the caller.
        try
        {
            foreach (var v in await LadeAlleAsync<PaymentTransaction>(q =>
                q.Where(x => x.FirmaId == firmaId)
                    .Where(x => x.Buchungsdatum >= vonTag && x.Buchungsdatum <= bisTag)))
                nachId[v.Id] = v;
        }
        catch
        {
            return daten; // Ledger-Tabellen noch nicht vorhanden
        }
        // Set only after the booking-date query succeeded.
        daten.LedgerVorhanden = true;

        // Drift compares legacy incoming payments with transferred transactions and does not
        // depend on the period.
        var drift = await ZaehleDriftAsync(firmaId);
        daten.NichtUebernommeneAltzahlungen = drift.alt;
        daten.BetragsdifferenzAltNeu = drift.differenz;

        // Writing into the same dictionary keeps a transaction once even when both its booking and
        // value date fall in the period.
        foreach (var v in await LadeAlleAsync<PaymentTransaction>(q =>
            q.Where(x => x.FirmaId == firmaId)
                .Where(x => x.Wertstellungsdatum >= vonTag && x.Wertstellungsdatum <= bisTag)))
            nachId[v.Id] = v;

        // Bestaetigte Dubletten werden ohne Zeitraumfilter mitgeladen.
        foreach (var v in await LadeAlleAsync<PaymentTransaction>(q =>
            q.Where(x => x.FirmaId == firmaId)
                .Where(x => (int)x.DatumsGuete == (int)WertstellungsGuete.BestaetigteDublette)))
            nachId[v.Id] = v;

        // Holds the union of booking-date, value-date and confirmed-duplicate matches, each id
        // once.
        daten.Vorgaenge.AddRange(nachId.Values);
        // Without transactions there are no allocations, documents or receipts to load.
        if (daten.Vorgaenge.Count == 0) return daten;

        // Zuordnungen der betroffenen Vorgaenge und deren Belege/Dokumente.
        var vorgangIds = daten.Vorgaenge.Select(v => v.Id).ToList();
        // Each block becomes one In filter; e.g. 450 ids give blocks of 200, 200 and 50, so three
        // requests.
        foreach (var block in InBloecken(vorgangIds))
        {
            // One Get per block, with no Range or paging loop as in LadeAlleAsync.
            var r = await _db.Client.From<PaymentAllocation>()
                .Where(x => x.FirmaId == firmaId)
                .Filter("zahlungsvorgang_id", Operator.In, block).Get();
            daten.Zuordnungen.AddRange(r.Models);
        }

        // Allocations without a document id are skipped, and Distinct queries each document once
        // even if several allocations share it.
        var dokIds = daten.Zuordnungen.Where(z => z.DokumentId.HasValue)
            .Select(z => z.DokumentId!.Value).Distinct().ToList();
        var belegIds = daten.Zuordnungen.Where(z => z.BelegId.HasValue)
            .Select(z => z.BelegId!.Value).Distinct().ToList();

        // The company filter is repeated so ids from allocations cannot pull rows of another
        // company.
        foreach (var block in InBloecken(dokIds))
        {
            var r = await _db.Client.From<Dokument>()
                .Where(x => x.FirmaID == firmaId)
                .Filter("id", Operator.In, block).Get();
            daten.Dokumente.AddRange(r.Models);
        }

        foreach (var block in InBloecken(belegIds))
        {
            var r = await _db.Client.From<BelegModel>()
                .Where(x => x.FirmaId == firmaId)
                .Filter("id", Operator.In, block).Get();
            daten.Belege.AddRange(r.Models);
        }

        return daten;
    }

    /// <inheritdoc />
    public async Task<List<UmsatzsteuerStatusZeitraum>> GetUmsatzsteuerStatusAsync()
    {
        await _db.EnsureSessionValidAsync();
        int firmaId = FirmaId;
        try
        {
            // The status table may be missing; any exception in loading or mapping falls to the
            // empty list below.
            var zeilen = await LadeAlleAsync<FirmaUmsatzsteuerStatusZeile>(
                q => q.Where(x => x.FirmaId == firmaId));
            // Raw enum values that the enum does not define map to Unbekannt instead of an
            // undefined cast value, and a null source becomes an empty string.
            return zeilen.Select(z => new UmsatzsteuerStatusZeitraum
            {
                Id = z.Id,
                FirmaId = z.FirmaId,
                Art = Enum.IsDefined(typeof(UmsatzsteuerStatusArt), z.Art)
                    ? (UmsatzsteuerStatusArt)z.Art
                    : UmsatzsteuerStatusArt.Unbekannt,
                GueltigVon = z.GueltigVon,
                GueltigBis = z.GueltigBis,
                Quelle = z.Quelle ?? string.Empty,
            }).ToList();
        }
        catch
        {
            return new List<UmsatzsteuerStatusZeitraum>(); // Tabelle noch nicht angelegt
        }
    }

    /// <inheritdoc />
    public async Task<List<WirtschaftsjahrZeitraum>> GetWirtschaftsjahrAsync()
    {
        await _db.EnsureSessionValidAsync();
        int firmaId = FirmaId;
        try
        {
            // Same pattern as the VAT status: any failure yields an empty list.
            var zeilen = await LadeAlleAsync<FirmaWirtschaftsjahrZeile>(
                q => q.Where(x => x.FirmaId == firmaId));
            return zeilen.Select(z => new WirtschaftsjahrZeitraum
            {
                Id = z.Id,
                FirmaId = z.FirmaId,
                BeginnMonat = z.BeginnMonat,
                GueltigVon = z.GueltigVon,
                GueltigBis = z.GueltigBis,
                Quelle = z.Quelle ?? string.Empty,
            }).ToList();
        }
        catch
        {
            return new List<WirtschaftsjahrZeitraum>(); // Tabelle noch nicht angelegt
        }
    }

    /// <summary>
    /// Zaehlt die Alt-Zahlungseingaenge der Firma, die nicht als nicht-stornierter Zahlungsvorgang
    /// mit Alt-Zahlungsbezug und ohne Storno-Transaktion uebernommen sind. Die Betragsdifferenz
    /// wird hier nicht ermittelt (immer 0).
    /// </summary>
    /// <param name="firmaId">Firma.</param>
    private async Task<(int alt, decimal differenz)> ZaehleDriftAsync(int firmaId)
    {
        try
        {
            // Exact count of all legacy incoming payments of the company, with no date filter.
            int gesamt = await _db.Client.From<ZahlungseingangModel>()
                .Where(z => z.FirmaId == firmaId)
                .Count(CountType.Exact);

            // Counts transactions that are not cancelled, carry a legacy payment reference and
            // have no cancellation transaction id, i.e. the ones taken over from the legacy
            // records.
            int uebernommen = await _db.Client.From<PaymentTransaction>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => (int)x.Status != (int)ZahlungsvorgangStatus.Storniert)
                .Not("alt_zahlung_id", Operator.Is, "null")
                .Filter("storniert_transaktion_id", Operator.Is, "null")
                .Count(CountType.Exact);

            // E.g. 12 legacy payments and 9 transferred transactions report 3; the amount
            // difference is always returned as 0.
            return (gesamt - uebernommen, 0m);
        }
        catch
        {
            // Any failure, such as a missing table, reports no drift.
            return (0, 0m);
        }
    }

    /// <summary>Paginierte Leseschleife in Seiten von <see cref="Seite"/> Zeilen.</summary>
    private async Task<List<T>> LadeAlleAsync<T>(Func<Supabase.Postgrest.Interfaces.IPostgrestTable<T>,
        Supabase.Postgrest.Interfaces.IPostgrestTable<T>> aufbau) where T : BaseModel, new()
    {
        var alle = new List<T>();
        // Offset of the next page; it advances by the rows actually received.
        int ab = 0;
        while (true)
        {
            // Ordered by id, so the pages stay stable between requests.
            var r = await aufbau(_db.Client.From<T>()).Order("id", Ordering.Ascending).Range(ab, ab + Seite - 1).Get();
            int n = r.Models.Count;
            // Only an empty page ends the loop, so a full last page costs one extra request; e.g.
            // 1200 rows are read as 500, 500 and 200, then an empty page at offset 1200 stops it.
            if (n == 0) break;
            alle.AddRange(r.Models);
            ab += n;
        }
        return alle;
    }

    /// <summary>Teilt die IDs in Bloecke von 200 fuer den In-Filter.</summary>
    private static IEnumerable<List<object>> InBloecken(List<int> ids)
    {
        // An empty id list yields no block, so callers issue no In query for it.
        for (int i = 0; i < ids.Count; i += 200)
            yield return ids.Skip(i).Take(200).Cast<object>().ToList();
    }
}
