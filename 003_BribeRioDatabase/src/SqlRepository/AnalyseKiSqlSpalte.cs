/*
 * Describes one column by name and type text; both are empty strings unless set on initialisation.
 */
namespace BribeRio.Database.SqlRepository;
public sealed class AnalyseKiSqlSpalte
{
    public string Name { get; init; } = "";
    public string Typ { get; init; } = "";
}
