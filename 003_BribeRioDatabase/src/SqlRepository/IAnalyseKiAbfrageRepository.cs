using BribeRio.Database.Analyse.Ki;

namespace BribeRio.Database.SqlRepository;

/// <summary>Fuehrt eine strikte KI-Abfrage aus: feste Quertabelle,
/// Whitelist, Parameter, aggregierte Zeilenkappe, Timeout — ohne rohes SQL.</summary>
public interface IAnalyseKiAbfrageRepository
{
    /// <param name="filterBeschreibung">Einzeiler fuer die Sicht, damit die Antwort
    /// ihre volle Grundlage zeigt (z. B. "Zeitraum 01.01.2026 bis 31.12.2026, 7 Treffer").</param>
    Task<AnalyseKiTabelle> AbfragenAsync(
        AnalyseKiAbfrage abfrage, AnalyseKiAnsicht ansicht, string filterBeschreibung, int firmaId, CancellationToken ct = default);
}
