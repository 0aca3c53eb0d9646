using System;
using System.Collections.Generic;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Kompiliertes Lesemodell eines Analyse-KI-Plans: die <c>WHERE</c>-Klausel
/// (ohne das Wort selbst) plus ihre benannten Parameter.
/// </summary>
public sealed class AnalyseKiSqlKompilat
{
    /// <summary>
    /// Holds the condition only, without the leading WHERE keyword, so the caller inserts it into
    /// its own query.
    /// </summary>
    public string Sql { get; init; } = "";
    /// <summary>
    /// Names must match the placeholders used in Sql; an empty list means the clause has no
    /// parameters.
    /// </summary>
    public IReadOnlyList<(string Name, object Wert)> Parameter { get; init; } =
        Array.Empty<(string, object)>();
}
