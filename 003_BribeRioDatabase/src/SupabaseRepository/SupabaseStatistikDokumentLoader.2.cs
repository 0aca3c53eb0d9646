using Supabase.Postgrest.Constants;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Statistik;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Laedt Dokumente einer Firma und liefert sie bereits als tabellarische
/// <see cref="StatistikPositionZeile"/>n, die die (Shared-)Auswertungslogik verarbeitet.
/// Backend-Sicht: Unterbau = <b>Supabase-PostgREST</b>. Die Dokumente werden seitenweise geladen
/// und je Seite in C# projiziert.
/// </summary>
public sealed class SupabaseStatistikDokumentLoader
{
    /// <summary>Deterministische Seitengroesse je Abruf.</summary>
    private const int SeitenGroesse = 150;
    private readonly DatabaseSupabase _db;

    /// <summary>Erzeugt den Loader ueber dem Supabase-Unterbau.</summary>
    public SupabaseStatistikDokumentLoader(DatabaseSupabase db)
    {
        // A null backend would otherwise only fail later, on the first page request inside the
        // retry wrapper.
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Alle Dokumente einer Firma im Zeitraum, komplett projiziert in Positionszeilen.
    /// </summary>
    /// <param name="firmaId">Mandant.</param>
    /// <param name="von">Zeitraum-Beginn (inklusive).</param>
    /// <param name="bis">Zeitraum-Ende (inklusive).</param>
    /// <param name="proformaAlsUmsatz">Proforma-Dokumente als Umsatz werten.</param>
    /// <param name="ct">Token fuer Abbruch.</param>
    public async Task<List<StatistikPositionZeile>> LadePositionenAsync(
        int firmaId, DateTime von, DateTime bis, bool proformaAlsUmsatz, CancellationToken ct = default)
    {
        var zeilen = new List<StatistikPositionZeile>();
        // Time of day is dropped so both bounds compare whole days; a document dated on the last
        // day is still included.
        var vonD = von.Date;
        var bisD = bis.Date;

        int seite = 1;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // The session check runs inside the retry wrapper, so each attempt revalidates before
            // querying.
            var dokumente = await _db.WithAutoRetryAsync(async () =>
            {
                await _db.EnsureSessionValidAsync(false, ct);
                // PostgREST ranges are zero-based and inclusive at both ends: page 2 yields offset
                // 150 and last 299, i.e. 150 rows.
                int offset = (seite - 1) * SeitenGroesse;
                int letzte = offset + SeitenGroesse - 1;
                var r = await _db.Client.From<Dokument>()
                    .Where(x => x.FirmaID == firmaId)
                    .Where(x => x.Datum >= vonD)
                    .Where(x => x.Datum <= bisD)
                    .Order("Datum", Ordering.Descending, NullPosition.First)
                    .Order("id", Ordering.Descending)
                    .Range(offset, letzte)
                    .Get();
                // A missing model list counts as an empty page and ends the loop.
                return r.Models ?? new List<Dokument>();
            }, ct);
            if (dokumente.Count == 0) break;

            foreach (var dok in dokumente)
            {
                // Cancellation is checked per document as well, since projecting a full page can
                // take a while.
                ct.ThrowIfCancellationRequested();
                zeilen.AddRange(
                    StatistikPositionProjektion.Projiziere(
                        dok, proformaAlsUmsatz, umsatzsteuerInBruttoEnthalten: false));
            }

            // A short page is the last one, which saves a request that would return nothing.
            if (dokumente.Count < SeitenGroesse) break;
            seite++;
        }
        return zeilen;
    }

    /// <summary>
    /// Alle Rechnungen der Firma (ohne Zeitraumfilter), nur mit Id, Bezahlt, Brutto und Dokumenttyp.
    /// </summary>
    /// <param name="firmaId">Mandant.</param>
    /// <param name="ct">Token fuer Abbruch.</param>
    public async Task<List<Dokument>> LadeRechnungenAsync(int firmaId, CancellationToken ct = default)
    {
        var liste = new List<Dokument>();
        int seite = 1;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var dokumente = await _db.WithAutoRetryAsync(async () =>
            {
                await _db.EnsureSessionValidAsync(false, ct);
                // Same paging as the period load, ordered by id so page boundaries stay stable.
                int offset = (seite - 1) * SeitenGroesse;
                int letzte = offset + SeitenGroesse - 1;
                // Only these four columns are filled; every other field of the returned documents
                // keeps its default value.
                var r = await _db.Client.From<Dokument>()
                    .Where(x => x.FirmaID == firmaId)
                    .Where(x => x.DokumentTyp == "Rechnung")
                    .Select("id,Bezahlt,Brutto,DokumentTyp")
                    .Order("id", Ordering.Ascending)
                    .Range(offset, letzte)
                    .Get();
                return r.Models ?? new List<Dokument>();
            }, ct);
            if (dokumente.Count == 0) break;
            liste.AddRange(dokumente);
            if (dokumente.Count < SeitenGroesse) break;
            seite++;
        }
        return liste;
    }
}
