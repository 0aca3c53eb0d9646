namespace BribeRio.Database.SqlRepository;
/// <summary>
/// Eine benannte Ansicht mit ihren Spalten.
/// </summary>
public sealed class AnalyseKiSqlViewSchema
{
    /// <summary>
    /// Name defaults to empty text and Spalten to an empty list, so neither is null unless set so.
    /// </summary>
    public string Name { get; init; } = "";
    public IReadOnlyList<AnalyseKiSqlSpalte> Spalten { get; init; } = Array.Empty<AnalyseKiSqlSpalte>();
}
