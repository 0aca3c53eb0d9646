using BribeRio.SharedModels.Statistik;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Backfill <c>Document + RechnungPosition → StatistikPosition</c>
/// für eine konkrete Firma.
/// </summary>
public interface IStatistikBackfillService
{
    /// <summary>
    /// Führt den Backfill für eine Firma aus und meldet optional den Fortschritt.
    /// </summary>
    Task<StatistikBackfillErgebnis> BackfillAsync(
        int firmaId,
        IProgress<StatistikBackfillFortschritt>? progress = null,
        CancellationToken ct = default);
}
