using BribeRio.SharedModels;
using BribeRio.SharedModels.Statistik;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Lädt die Umsatz-Belege für den Statistik-Live-Lauf (Supabase/Cloudbetrieb) —
/// gleiche Semantik wie <c>StatistikDokumentLoader</c>, nur über den
/// Supabase-PostgREST-Client statt Dapper.
/// </summary>
/// <remarks>
/// Abfrage für den Auswertungszeitraum — datenbankseitig per <c>Datum</c>
/// (Buchungsdatum) gefiltert und nach <c>Datum</c> und <c>id</c> sortiert: so holt
/// die Schleife Seite für Seite genau die relevanten Belege, und der Arbeitsspeicher
/// bleibt beschränkt. Keine Rechnerlogik.
/// </remarks>
public sealed class SupabaseStatistikDokumentLoader
{
    /// <summary>Seitengröße der seitenweisen Abfrage.</summary>
    private const int SeitenGröße = 150;
    private readonly DatabaseSupabase _db;

    public SupabaseStatistikDokumentLoader(DatabaseSupabase db)
        => _db = db ?? throw new ArgumentNullException(nameof(db));

    /// <summary>
    /// Belege des Zeitraums als aufgelöste Positionen.
    /// </summary>
    public async Task<List<StatistikPositionZeile>> LadePositionenAsync(
        int firmaId,
        DateTime von,
        DateTime bis,
        bool proformaAlsUmsatz,
        CancellationToken ct = default)
    {
        // Seitenweise Beleg für Beleg in Positionszeilen aufgelöst.
        List<StatistikPositionZeile> zeilen = [];

        // `Datum` ist DATE: von/bis hier als Datum-Parameter übergeben; das Ende ist
        // einschließlich (→ `<= bis`).
        var vonD = von.Date;
        // Time of day is dropped from both ends, so a bis with a time still includes every
        // document dated on that day.
        var bisD = bis.Date;
        var seite = 1;
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            // The retry wraps the session check as well, so each attempt validates the session
            // again before it queries the same page.
            var dokumente = await _db.WithAutoRetryAsync(async () =>
            {
                await _db.EnsureSessionValidAsync(cancellationToken: ct);
                // Range ends are inclusive. Page 1 asks for 0..149, page 2 for 150..299.
                var start = (seite - 1) * SeitenGröße;
                var ende = start + SeitenGröße - 1;
                // The sort ends on id, so documents with the same Datum have a fixed order and
                // page boundaries stay the same from query to query.
                var r = await _db.Client.From<Dokument>()
                    .Where(x => x.FirmaID == firmaId)
                    .Where(x => x.Datum >= vonD)
                    .Where(x => x.Datum <= bisD)
                    .Order("Datum", Ordering.Descending).Order("id", Ordering.Ascending)
                    .Range(start, ende)
                    .Get();
                // A missing Models list counts as an empty page and ends the loop.
                return r.Models ?? [];
            }, ct);

            if (dokumente.Count == 0) break;

            foreach (var d in dokumente)
            {
                ct.ThrowIfCancellationRequested();
                zeilen.AddRange(StatistikPositionProjektion.Projiziere(d, proformaAlsUmsatz));
            }

            // A page shorter than 150 is the last one. When the total is an exact multiple of 150,
            // one more query returns nothing and the check above ends the loop.
            if (dokumente.Count < SeitenGröße) break;
            seite++;
        }
        return zeilen;
    }

    /// <summary>
    /// Lädt nur die <c>Rechnung</c>-Belege (ID-Gruppen-Umsatz) — ebenfalls seitenweise
    /// und nach ID sortiert.
    /// </summary>
    public async Task<List<Dokument>> LadeRechnungenAsync(int firmaId, CancellationToken ct = default)
    {
        List<Dokument> ergebnis = [];
        var seite = 1;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Invoices are paged by id alone, with the same 150-row windows as above.
            var batch = await _db.WithAutoRetryAsync(async () =>
            {
                await _db.EnsureSessionValidAsync(cancellationToken: ct);
                var start = (seite - 1) * SeitenGröße;
                var ende = start + SeitenGröße - 1;
                var r = await _db.Client.From<Dokument>()
                    .Where(x => x.FirmaID == firmaId)
                    .Where(x => x.DokumentTyp == "Rechnung")
                    .Order("id", Ordering.Ascending)
                    .Range(start, ende)
                    .Get();
                return r.Models ?? [];
            }, ct);
            if (batch.Count == 0) break;

            // Bezahl-/Skonto-Korrekturen der Rechnungen — gebündelt je Seite.
            // Für `UmsatzBezahltNetto` im Report (Funktionen/13).
            var aufteilungen = await _db.Dokumente.GetZahlungseingaengeAufteilungAsync(
                batch.Select(d => d.ID).Distinct().ToList());
            // The payment lookup takes no token, so cancellation is checked once it returns and
            // before the batch is changed.
            ct.ThrowIfCancellationRequested();
            foreach (var d in batch)
            {
                // The TryGetValue result is ignored. An id with no entry leaves aufteilung at its
                // default value.
                aufteilungen.TryGetValue(d.ID, out var aufteilung);
                d.GesamtBezahltBetrag = aufteilung.Bezahlt;
                d.GesamtKorrekturBetrag = aufteilung.Korrektur;
            }

            // Each batch is added only after its payment and correction totals are set.
            ergebnis.AddRange(batch);
            if (batch.Count < SeitenGröße) break;
            seite++;
        }
        return ergebnis;
    }
}
