using BribeRio.Database.SqlRepository;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Backend-Sicht von <see cref="IStatistikBackfillService"/>: Unterbau = <b>Supabase-PostgREST</b>.
/// Die Auswertung lebt vollstaendig in der Projektion
/// (<see cref="SupabaseStatistikDokumentLoader"/>). Ohne Faktentabelle gibt es nichts
/// zurueckzufuellen — der Backfill ist auf dem Supabase-Backend ein benannter No-Op.
/// </summary>
public sealed class SupabaseStatistikBackfillService : IStatistikBackfillService
{
    /// <inheritdoc />
    public Task<StatistikBackfillErgebnis> BackfillAsync(
        int firmaId,
        IProgress<StatistikBackfillFortschritt>? progress = null,
        CancellationToken ct = default)
    {
        // A single completed step is reported so that a progress display reaches its end even
        // though nothing runs.
        progress?.Report(new StatistikBackfillFortschritt
        {
            Verarbeitet = 1,
            Gesamt = 1,
            AktuellerSchritt = "Supabase: keine Faktentabelle — Auswertung live aus Belegen",
        });
        // Completes synchronously; the one skipped unit matches the single reported step, and
        // nothing is counted or written.
        return Task.FromResult(new StatistikBackfillErgebnis
        {
            DokumenteGesamt = 0,
            Umsatzrelevant = 0,
            Uebersprungen = 1,
            ZeilenGeschrieben = 0,
        });
    }
}
