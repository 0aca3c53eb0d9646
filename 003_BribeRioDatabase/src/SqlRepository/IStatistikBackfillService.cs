using BribeRio.SharedModels.Statistik;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Backfill: bestehende Belege in <c>plattform_taldeto.dbo.Dokument</c>/<c>Dokumentposition</c>
    /// aggregieren und in <c>statistik_positionen</c> schreiben.
    /// </summary>
    public interface IStatistikBackfillService
    {
        /// <summary>
        /// Aggregates the existing documents of one company into statistik_positionen. progress is
        /// optional and may be null.
        /// </summary>
        Task<StatistikBackfillErgebnis> BackfillAsync(
            int firmaId,
            IProgress<StatistikBackfillFortschritt>? progress = null,
            CancellationToken ct = default);
    }
}
