using BribeRio.SharedModels.Statistik;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Datenbank-Zugriff auf die vorberechnete Statistik-Positionstabelle
    /// (<c>plattform_taldeto.dbo.statistik_positionen</c>).
    /// </summary>
    public interface IStatistikPositionRepository
    {
        /// <summary>
        /// Ersetzt alle Zeilen eines Dokuments (idempotent).
        /// Pipeline: alte Zeilen löschen → neue Zeilen einfügen.
        /// Leere <paramref name="zeilen"/> → nur Löschung.
        /// </summary>
        Task ReplaceForDokumentAsync(
            int firmaId,
            int dokumentId,
            IReadOnlyList<StatistikPositionZeile> zeilen,
            CancellationToken ct = default);

        /// <summary>
        /// Entfernt alle aggregierten Zeilen eines Dokuments (z. B. beim Löschen des Belegs).
        /// </summary>
        Task<int> DeleteForDokumentAsync(int firmaId, int dokumentId, CancellationToken ct = default);

        /// <summary>
        /// Gibt die Anzahl aggregierter Zeilen zurück — Kontrollzähler für den Backfill.
        /// </summary>
        Task<int> CountAsync(int firmaId, CancellationToken ct = default);

        /// <summary>
        /// Prüft, ob für ein Dokument bereits Zeilen aggregiert wurden.
        /// </summary>
        Task<bool> ExistsForDokumentAsync(int firmaId, int dokumentId, CancellationToken ct = default);
    }
}
