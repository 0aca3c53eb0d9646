using BribeRio.SharedModels;
using BribeRio.SharedModels.Statistik;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Schreibt und entfernt <c>dbo.StatistikPosition</c>-Zeilen für einen einzelnen
/// Beleg (Document).
/// </summary>
public interface IStatistikPositionRepository
{
    /// <summary>
    /// Tauscht sämtliche Statistik-Positionen eines Belegs
    /// (<paramref name="dokumentId"/>) gegen die übergebene Liste aus.
    /// </summary>
    Task ReplaceForDokumentAsync(
        int firmaId,
        int dokumentId,
        IReadOnlyList<StatistikPositionZeile> zeilen,
        CancellationToken ct = default);

    /// <summary>
    /// Löscht die Statistik-Zeilen des angegebenen (Firma, Dokument).
    /// </summary>
    Task<int> DeleteForDokumentAsync(int firmaId, int dokumentId, CancellationToken ct = default);

    /// <summary>Anzahl aller Zeilen einer Firma.</summary>
    Task<int> CountAsync(int firmaId, CancellationToken ct = default);

    /// <summary>Existiert mindestens eine Statistik-Zeile für das (Firma, Dokument)-Paar?</summary>
    Task<bool> ExistsForDokumentAsync(int firmaId, int dokumentId, CancellationToken ct = default);
}
