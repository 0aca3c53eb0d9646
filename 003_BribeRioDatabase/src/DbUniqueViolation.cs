namespace BribeRio.Database;

/// <summary>
/// Erkennt eine am Datenbank-Constraint durchgesetzte Eindeutigkeitsverletzung.
/// Zwei SQL-Provider, zwei verschiedene Ausnahmetypen (MSSQL `SqlException`, Supabase
/// `PostgrestException`).
/// </summary>
public static class DbUniqueViolation
{
    /// <summary>MSSQL: 2601 = duplicate key row in unique index, 2627 = unique constraint.</summary>
    public static bool IstSqlNummer(int number) => number is 2601 or 2627;

    /// <summary>
    /// Postgrest puts the Postgres code 23505 or its "duplicate key" text only in the message; a
    /// null message never matches.
    /// </summary>
    public static bool IstPostgrest(string? message) =>
        message is not null
        && (message.Contains("duplicate key", StringComparison.OrdinalIgnoreCase)
            || message.Contains("23505", StringComparison.Ordinal));
}
