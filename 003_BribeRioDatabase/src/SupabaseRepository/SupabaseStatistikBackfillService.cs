using BribeRio.Database.SqlRepository;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Kein-op Backfill für die Postgres-Cloudbetrieb-Variante.
/// </summary>
/// <remarks>
/// Die Statistik entsteht dort über die DB-RPCs
/// <c>statistik_summen_ausfuehren</c>/<c>statistik_monat_ausfuehren</c> live aus
/// den Belegen (Funktionen/14) — es gibt keine Faktentabelle zum Nachfüllen und
/// jeder Beleg ist sofort im Report. Firmen, die noch auf SQL Server arbeiten,
/// erledigen den Backfill über <see cref="StatistikBackfillService"/>.
/// <br/><br/>
/// Bewusst ohne Statuswechsel: der Cloud-Report rechnet ohnehin live, und der
/// 'aktiv'-Status soll genau die erreichen, deren SQL-Tabelle tatsächlich gefüllt
/// wurde (steuert den SQL-Nachfüll-Banner).
/// </remarks>
public sealed class SupabaseStatistikBackfillService : IStatistikBackfillService
{
    /// <summary>
    /// No database access happens here, so firmaId and ct have no effect, and the task is already
    /// complete when it is returned.
    /// </summary>
    public Task<StatistikBackfillErgebnis> BackfillAsync(
        int firmaId,
        IProgress<StatistikBackfillFortschritt>? progress = null,
        CancellationToken ct = default)
    {
        // Kurze Bestätigung, damit der UI-Pfad (Fortschrittszeile) normal
        // durchlaufen kann, auch wenn der Lauf selbst folgenlos ist.
        progress?.Report(new StatistikBackfillFortschritt
        {
            Verarbeitet = 1,
            Gesamt = 1,
            AktuellerSchritt = "Supabase: keine Faktentabelle — Auswertung live aus Belegen",
        });
        // Zero documents and zero rows, with the one reported step counted as skipped, so the
        // result matches the single progress report above.
        return Task.FromResult(new StatistikBackfillErgebnis
        {
            DokumenteGesamt = 0,
            Umsatzrelevant = 0,
            Uebersprungen = 1,
            ZeilenGeschrieben = 0,
        });
    }
}
