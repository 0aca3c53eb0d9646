namespace BribeRio.Database.SqlRepository;

/// <summary>Fuehrt eine fertig aufbereitete KI-SQL-Abfrage aus und liefert das Sichtenschema.</summary>
public interface IAnalyseKiSqlAbfrageRepository
{
    /// <summary>
    /// Unlike IAnalyseKiAbfrageRepository, this takes a finished SQL string rather than a
    /// structured query.
    /// </summary>
    Task<AnalyseKiSqlErgebnis> AbfragenAsync(
        string finalesSql, string filterBeschreibung, int firmaId, CancellationToken ct = default);

    Task<IReadOnlyList<AnalyseKiSqlViewSchema>> SchemaAsync(CancellationToken ct = default);
}
