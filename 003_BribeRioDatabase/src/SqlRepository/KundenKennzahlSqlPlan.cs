/*
 * Holds one SQL statement with its named parameter values, a column key and a flag, all set once
 * through init-only properties; Parameter defaults to an empty list.
 */
using System;
using System.Collections.Generic;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace BribeRio.Database.SqlRepository;

public sealed class KundenKennzahlSqlPlan
{
    public bool AbleitungInCSharp { get; init; }

    public string SpaltenKey { get; init; } = "";

    public string Sql { get; init; } = "";

    public IReadOnlyList<(string Name, object Wert)> Parameter { get; init; } = Array.Empty<(string, object)>();
}
