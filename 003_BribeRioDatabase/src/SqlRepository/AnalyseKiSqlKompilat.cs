/*
 * Carries a generated SQL statement and its ordered name/value parameter pairs, both empty by
 * default.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace BribeRio.Database.SqlRepository;

public sealed class AnalyseKiSqlKompilat
{
    public string Sql { get; init; } = "";
    public IReadOnlyList<(string Name, object? Wert)> Parameter { get; init; } = Array.Empty<(string, object?)>();
}
